/*
 * Builds a new preferences object on each GetPreferences call. The defaults are set first, then
 * each of the two appSettings entries can override only its own value, so a missing or bad entry
 * leaves the other one untouched.
 */
using System;
using System.Configuration;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Preferences.Documents
{
    /// <summary>
    /// Reads the preferences from the program's configuration file (appSettings "LoggingLevel" and
    /// "LogFolder"); what is absent or unreadable keeps its default: verbose logging into the
    /// temporary folder of the programs.
    /// </summary>
    public class PreferencesUtility
    {
        private static readonly PreferencesUtility instance = new PreferencesUtility();

        private PreferencesUtility()
        {
        }

        public static PreferencesUtility Instance
        {
            get { return instance; }
        }

        public IPreferences GetPreferences()
        {
            var preferences = new ConfiguredPreferences
            {
                LoggingLevel = LoggingLevel.Verbose,
                LogFolder = ApplicationInfo.GetSelmevexCoreTempDirectoryPath()
            };
            string level = ConfigurationManager.AppSettings["LoggingLevel"];
            // An empty or unparsable level, such as "Loud", keeps Verbose. The parse ignores case,
            // so "verbose" yields Verbose.
            if (!string.IsNullOrEmpty(level) && Enum.TryParse(level, true, out LoggingLevel parsed))
            {
                preferences.LoggingLevel = parsed;
            }
            string folder = ConfigurationManager.AppSettings["LogFolder"];
            // Any non-empty text is taken as the folder as it is; nothing here checks or creates
            // it.
            if (!string.IsNullOrEmpty(folder))
            {
                preferences.LogFolder = folder;
            }
            return preferences;
        }

        /// <summary>
        /// The setters are reachable only inside this class; callers get the read-only IPreferences
        /// view.
        /// </summary>
        private sealed class ConfiguredPreferences : IPreferences
        {
            public LoggingLevel LoggingLevel { get; set; }

            public string LogFolder { get; set; }
        }
    }
}
