using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Preferences
{
    /// <summary>
    /// Base of the user-scoped settings of the formats, connectors and programs. Values are kept
    /// by the .NET settings store under the property name; the properties marked with
    /// <see cref="PreferenceKeyAttribute"/> are the ones recipe steps carry as options. Which
    /// properties a settings editor shows can be switched per instance.
    /// </summary>
    public abstract class CoreApplicationSettings : ApplicationSettingsBase, ICoreApplicationSettings, ICustomTypeDescriptor
    {
        private readonly Dictionary<string, bool> browsableStates = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Hands every keyed preference to the visitor with a setter. Settings that record only
        /// some of their preferences override this.
        /// </summary>
        public virtual void AcceptVisitor(ActionInfo owningActionInfo, FormatId formatId, IRecipeVisitor visitor)
        {
            if (visitor == null)
            {
                return;
            }

            foreach (KeyValuePair<string, PreferenceKeyAttribute> key in PreferenceOptionMapper.GetKeys(this))
            {
                PropertyInfo property = GetType().GetProperty(key.Key);
                if (property == null || !property.CanRead || !property.CanWrite)
                {
                    continue;
                }
                visitor.VisitSimplePreference<object>(owningActionInfo, formatId, key.Value, property.GetValue(this, null),
                    value => property.SetValue(this, value, null));
            }
        }

        /// <summary>
        /// Writes the settings to the store unless persistence is turned off
        /// (<see cref="CoreApplicationSettingsPersistenceSettingSingleton"/>).
        /// </summary>
        public override void Save()
        {
            if (CoreApplicationSettingsPersistenceSettingSingleton.Instance.IsPersistenceEnabled)
            {
                base.Save();
            }
        }

        /// <summary>
        /// The attributes these settings refer to; none unless a derived class names some.
        /// </summary>
        public virtual IEnumerable<AttributeUsage> GetAttributeUsages()
        {
            return Enumerable.Empty<AttributeUsage>();
        }

        /// <summary>
        /// Shows (true) or hides (false) a property in settings editors, for this instance only.
        /// A name that is not a property of the settings is ignored.
        /// </summary>
        protected void ChangeBrowsableState(string propertyName, bool browsable)
        {
            if (propertyName != null && GetType().GetProperty(propertyName) != null)
            {
                browsableStates[propertyName] = browsable;
            }
        }

        /// <summary>
        /// Encrypts text for the current user, e.g. a password kept in the settings. Null and
        /// empty text give empty text.
        /// </summary>
        protected string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), GetEntropy(), DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipher);
        }

        /// <summary>
        /// Decrypts what <see cref="Encrypt"/> wrote. Text that is not such a value (another user's,
        /// or changed by hand) gives empty text.
        /// </summary>
        protected string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }
            try
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(cipherText), GetEntropy(), DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return string.Empty;
            }
        }

        private byte[] GetEntropy()
        {
            return Encoding.UTF8.GetBytes(GetType().FullName);
        }

        #region ICustomTypeDescriptor: the per-instance browsable states

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return ((ICustomTypeDescriptor)this).GetProperties(null);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(this, attributes, true);
            if (browsableStates.Count == 0)
            {
                return properties;
            }

            var result = new List<PropertyDescriptor>();
            foreach (PropertyDescriptor property in properties)
            {
                result.Add(browsableStates.TryGetValue(property.Name, out bool browsable)
                    ? TypeDescriptor.CreateProperty(GetType(), property, new BrowsableAttribute(browsable))
                    : property);
            }
            return new PropertyDescriptorCollection(result.ToArray());
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes() => TypeDescriptor.GetAttributes(this, true);

        string ICustomTypeDescriptor.GetClassName() => TypeDescriptor.GetClassName(this, true);

        string ICustomTypeDescriptor.GetComponentName() => TypeDescriptor.GetComponentName(this, true);

        TypeConverter ICustomTypeDescriptor.GetConverter() => TypeDescriptor.GetConverter(this, true);

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() => TypeDescriptor.GetDefaultEvent(this, true);

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() => TypeDescriptor.GetDefaultProperty(this, true);

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType) => TypeDescriptor.GetEditor(this, editorBaseType, true);

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents() => TypeDescriptor.GetEvents(this, true);

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) => TypeDescriptor.GetEvents(this, attributes, true);

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) => this;

        #endregion
    }
}
