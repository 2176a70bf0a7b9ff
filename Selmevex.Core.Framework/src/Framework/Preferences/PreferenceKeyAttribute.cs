using System;

namespace Selmevex.Core.Framework.Preferences
{
    /// <summary>
    /// Marks a settings property as a preference that recipe steps can carry as an option, and
    /// names the option key. The two-argument form also gives a short key that is accepted when
    /// reading options; options are always written under <see cref="Key"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class PreferenceKeyAttribute : Attribute
    {
        public PreferenceKeyAttribute(string key)
            : this(null, key)
        {
        }

        public PreferenceKeyAttribute(string shortKey, string key)
        {
            ShortKey = shortKey;
            Key = key;
        }

        /// <summary>
        /// The option key the preference is stored under.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// A second, shorter key accepted when reading options; null when there is none.
        /// </summary>
        public string ShortKey { get; }

        public override string ToString()
        {
            return Key;
        }
    }
}
