using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Merges the values of named fields over several objects (the selected ones): a field has a
    /// value while all objects agree on it and a conflict once two differ.
    /// </summary>
    public class SettingsCombiner
    {
        private readonly Dictionary<string, Type> fieldTypes = new Dictionary<string, Type>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> conflicts = new HashSet<string>();

        private SettingsCombiner()
        {
        }

        /// <summary>A new combiner without fields.</summary>
        public static SettingsCombiner CreateNewCombiner
        {
            get { return new SettingsCombiner(); }
        }

        /// <summary>Declares a field and the type of its values.</summary>
        public SettingsCombiner WithField(string fieldName, Type valueType)
        {
            fieldTypes[fieldName] = valueType;
            return this;
        }

        /// <summary>This combiner, to chain another WithField.</summary>
        public SettingsCombiner And
        {
            get { return this; }
        }

        public bool HasAnyConflict
        {
            get { return conflicts.Count > 0; }
        }

        /// <summary>Takes one object's value of the field.</summary>
        public void ProcessFieldValue(string fieldName, object value)
        {
            Type valueType;
            if (value != null && fieldTypes.TryGetValue(fieldName, out valueType) && !valueType.IsInstanceOfType(value))
            {
                throw new ArgumentException("The value of field " + fieldName + " is not a " + valueType.Name + ".");
            }

            object existing;
            if (!values.TryGetValue(fieldName, out existing))
            {
                values[fieldName] = value;
            }
            else if (!Equals(existing, value))
            {
                conflicts.Add(fieldName);
            }
        }

        public bool HasConflict(string fieldName)
        {
            return conflicts.Contains(fieldName);
        }

        /// <summary>The field's common value; the default when it has none or the objects disagree.</summary>
        public T GetValue<T>(string fieldName, T defaultValue)
        {
            object value;
            if (conflicts.Contains(fieldName) || !values.TryGetValue(fieldName, out value) || !(value is T))
            {
                return defaultValue;
            }

            return (T)value;
        }
    }
}
