using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Factory
{
    /// <summary>
    /// Puts the folders that hold third-party native libraries (the root, its "ThirdParty"
    /// subfolder and the format folder) on the PATH of this process, so that libraries loaded later
    /// by the formats are found.
    /// </summary>
    public class DynamicThirdPartyPathUpdater
    {
        private const string ThirdPartyFolderName = "ThirdParty";

        /// <summary>
        /// Adds the existing folders that PATH does not hold yet, in front of it.
        /// </summary>
        public void Update()
        {
            string root = CoreFileUtility.GetRootPath().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var folders = new[] { root, Path.Combine(root, ThirdPartyFolderName), CoreFileUtility.GetFormatPath() };

            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            var present = new HashSet<string>(path.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries),
                                              StringComparer.OrdinalIgnoreCase);
            var added = folders.Distinct(StringComparer.OrdinalIgnoreCase)
                               .Where(folder => Directory.Exists(folder) && !present.Contains(folder))
                               .ToList();
            if (added.Count == 0)
            {
                return;
            }

            added.Add(path);
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), added.Where(p => p.Length > 0)));
        }
    }
}
