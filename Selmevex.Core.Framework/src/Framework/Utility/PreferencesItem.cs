using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// One page of the preferences dialog: a group of settings with the name it is shown under.
    /// </summary>
    public class PreferencesItem
    {
        public PreferencesItem(string name, string category, ICoreApplicationSettings preferences)
        {
            Name = name;
            Category = category;
            Preferences = preferences;
        }

        /// <summary>
        /// The owner of the settings, e.g. a format's popular name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// What the settings are for, e.g. "Import" or "Export".
        /// </summary>
        public string Category { get; }

        public ICoreApplicationSettings Preferences { get; }
    }
}
