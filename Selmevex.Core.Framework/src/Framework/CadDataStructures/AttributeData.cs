using System;

namespace Selmevex.Core.Framework.CadDataStructures
{
    /// <summary>
    /// One attribute value of an object as handed to clients: display name, type, whether it is
    /// a system attribute, the value as text and, where it differs from the text and can be
    /// serialized, the raw value.
    /// </summary>
    [Serializable]
    public class AttributeData
    {
        public AttributeData(string displayName, string typeString, bool isSystemAttribute, object rawValue, string text)
        {
            DisplayName = displayName;
            TypeString = typeString;
            IsSystemAttribute = isSystemAttribute;
            RawValue = rawValue;
            Text = text;
        }

        public string DisplayName { get; }

        /// <summary>
        /// The short type string of AttributeXmlHelpers.
        /// </summary>
        public string TypeString { get; }

        public bool IsSystemAttribute { get; }

        /// <summary>
        /// The raw value, or null when it is the text itself or cannot be serialized.
        /// </summary>
        public object RawValue { get; }

        public string Text { get; }
    }
}
