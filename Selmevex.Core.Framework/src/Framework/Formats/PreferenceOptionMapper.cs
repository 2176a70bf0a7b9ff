using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Copies values between the options of a recipe step and the properties of a settings object
    /// that carry a <see cref="PreferenceKeyAttribute"/>. The option key is the attribute's key.
    /// </summary>
    public static class PreferenceOptionMapper
    {
        /// <summary>
        /// The keyed properties of the settings, by property name.
        /// </summary>
        public static Dictionary<string, PreferenceKeyAttribute> GetKeys(ICoreApplicationSettings preferences)
        {
            var keys = new Dictionary<string, PreferenceKeyAttribute>();
            foreach (var keyedProperty in GetKeyedProperties(preferences))
            {
                keys[keyedProperty.Key.Name] = keyedProperty.Value;
            }
            return keys;
        }

        /// <summary>
        /// Sets each keyed preference that the step has an option for. Preferences without an
        /// option, and options whose value cannot be converted to the property type, leave the
        /// preference as it is.
        /// </summary>
        public static void SetPreferencesFromOptions(IArgsWithOptions args, ICoreApplicationSettings preferences)
        {
            if (args == null || preferences == null)
            {
                return;
            }

            foreach (var keyedProperty in GetKeyedProperties(preferences))
            {
                PropertyInfo property = keyedProperty.Key;
                PreferenceKeyAttribute key = keyedProperty.Value;
                if (!property.CanWrite)
                {
                    continue;
                }

                object option = args.GetOption(key.Key);
                if (option == null && key.ShortKey != null)
                {
                    option = args.GetOption(key.ShortKey);
                }

                if (option != null && TryConvert(option, property.PropertyType, out object value))
                {
                    property.SetValue(preferences, value, null);
                }
            }
        }

        /// <summary>
        /// Stores every keyed preference as an option of the step, under the attribute's key.
        /// </summary>
        public static void SetOptionsFromPreferences(IArgsWithOptions args, ICoreApplicationSettings preferences)
        {
            if (args == null || preferences == null)
            {
                return;
            }

            foreach (var keyedProperty in GetKeyedProperties(preferences))
            {
                if (keyedProperty.Key.CanRead)
                {
                    args.SetOption(keyedProperty.Value.Key, keyedProperty.Key.GetValue(preferences, null));
                }
            }
        }

        private static IEnumerable<KeyValuePair<PropertyInfo, PreferenceKeyAttribute>> GetKeyedProperties(ICoreApplicationSettings preferences)
        {
            if (preferences == null)
            {
                yield break;
            }

            foreach (PropertyInfo property in preferences.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var key = (PreferenceKeyAttribute)Attribute.GetCustomAttribute(property, typeof(PreferenceKeyAttribute), true);
                if (key != null && property.GetIndexParameters().Length == 0)
                {
                    yield return new KeyValuePair<PropertyInfo, PreferenceKeyAttribute>(property, key);
                }
            }
        }

        /// <summary>
        /// Options read from a recipe may hold the value as text or as another numeric type, and
        /// enum values are kept as their names, so they are converted to the property type here.
        /// </summary>
        internal static bool TryConvert(object option, Type targetType, out object value)
        {
            value = null;
            Type type = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (type.IsInstanceOfType(option))
            {
                value = option;
                return true;
            }

            try
            {
                if (type.IsEnum)
                {
                    value = option is string text
                        ? Enum.Parse(type, text, true)
                        : Enum.ToObject(type, option);
                    return true;
                }

                if (type == typeof(string))
                {
                    value = Convert.ToString(option, CultureInfo.InvariantCulture);
                    return true;
                }

                if (option is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    value = Convert.ChangeType(option, type, CultureInfo.InvariantCulture);
                    return true;
                }

                TypeConverter converter = TypeDescriptor.GetConverter(type);
                if (converter.CanConvertFrom(option.GetType()))
                {
                    value = converter.ConvertFrom(null, CultureInfo.InvariantCulture, option);
                    return true;
                }
            }
            catch (Exception)
            {
                // Type converters report bad text with a plain Exception, so any failure here
                // means the option does not fit the property.
                value = null;
            }

            return false;
        }

        /// <summary>
        /// Copies the keyed preferences of source onto target, with the preprocessor variables
        /// (such as the project root) substituted in the text ones; target is what a run reads.
        /// </summary>
        public static void PreprocessPreferences(ICoreApplicationSettings source, ICoreApplicationSettings target, IDictionary<string, string> preprocessorVariables)
        {
            if (source == null || target == null)
            {
                return;
            }

            var preprocessor = new Selmevex.Core.Framework.Utility.ScriptPreprocessor(preprocessorVariables);
            foreach (var keyedProperty in GetKeyedProperties(source))
            {
                PropertyInfo property = keyedProperty.Key;
                if (!property.CanRead || !property.CanWrite || !property.DeclaringType.IsInstanceOfType(target))
                {
                    continue;
                }

                object value = property.GetValue(source, null);
                if (value is string text)
                {
                    value = preprocessor.Process(text);
                }

                property.SetValue(target, value, null);
            }
        }
    }
}
