using System;
using System.Configuration;
using System.Reflection;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Facts about the running application: its version and what kind of process it is.
    /// </summary>
    public static class ApplicationInfo
    {
        /// <summary>
        /// The application setting that turns on timing logs for recipe steps.
        /// </summary>
        private const string RecipeProfilingSetting = "Selmevex.RecipeProfiling";

        /// <summary>
        /// The programs that run recipes unattended on a server.
        /// </summary>
        private static readonly string[] ServerProgramNames = { "CoreWrapper", "SelmevexCoreDaemon" };

        /// <summary>
        /// The version of the core, which documents and recipes are stamped with.
        /// </summary>
        public static Version AppVersion => typeof(ApplicationInfo).Assembly.GetName().Version;

        /// <summary>
        /// <see cref="AppVersion"/> as text with all four parts, e.g. "4.6.2.22683".
        /// </summary>
        public static string AppVersionText => AppVersion.ToString();

        /// <summary>
        /// True when the application setting "Selmevex.RecipeProfiling" is "true"; import and export
        /// steps then log how long they took.
        /// </summary>
        public static bool IsRecipeProfilingEnabled
        {
            get
            {
                string setting = ConfigurationManager.AppSettings[RecipeProfilingSetting];
                return bool.TryParse(setting, out bool enabled) && enabled;
            }
        }

        /// <summary>
        /// True in a process without a user watching: a web service (no entry program) or one of
        /// the server programs that run recipes.
        /// </summary>
        public static bool IsServer()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly == null)
            {
                return true;
            }

            string entryName = entryAssembly.GetName().Name;
            return Array.Exists(ServerProgramNames, name => string.Equals(name, entryName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The folder for the suite's temporary files ("SelmevexCore" in the user's temp folder),
        /// created when missing. The path ends with a directory separator.
        /// </summary>
        public static string GetSelmevexCoreTempDirectoryPath()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SelmevexCore");
            System.IO.Directory.CreateDirectory(path);
            return path + System.IO.Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// A cache folder name made unique by the current time: name_ddhhmmssfff for a new cache,
        /// or, when the cache location already exists, the name with the time after its last '_'
        /// replaced (null when it has none).
        /// </summary>
        public static string GetCacheDirectoryName(string name, bool isCacheLocationExist = true)
        {
            if (name == null)
            {
                return null;
            }

            var now = DateTime.Now;
            string stamp = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}{2}{3}{4}", now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
            if (!isCacheLocationExist)
            {
                return name + "_" + stamp;
            }

            int underscore = name.LastIndexOf('_');
            return underscore < 0 ? null : name.Substring(0, underscore + 1) + stamp;
        }
    }
}
