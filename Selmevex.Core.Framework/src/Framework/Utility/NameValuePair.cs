using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A named text value (a document property), possibly one that must be filled in.</summary>
    [Serializable]
    public class NameValuePair
    {
        public NameValuePair()
        {
        }

        public NameValuePair(string name, string value, bool isRequired = false)
        {
            Name = name;
            Value = value;
            IsRequired = isRequired;
        }

        public string Name { get; set; }

        public string Value { get; set; }

        /// <summary>True when the value must not stay empty.</summary>
        public bool IsRequired { get; set; }

        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }
}
