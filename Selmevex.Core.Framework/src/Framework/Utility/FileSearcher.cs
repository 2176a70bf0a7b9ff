using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Finds folders by a name pattern ("*" and "?" wildcards, as the file system reads them).
    /// </summary>
    public class FileSearcher
    {
        /// <summary>
        /// The folders under <paramref name="path"/> whose names match the pattern, also in
        /// subfolders when <paramref name="recursive"/>; hidden folders only when
        /// <paramref name="includeHidden"/>. A folder that does not exist gives none.
        /// </summary>
        public List<DirectoryInfo> GetDirectories(string path, string searchPattern, bool recursive, bool includeHidden)
        {
            var directory = new DirectoryInfo(path);
            if (!directory.Exists)
            {
                return new List<DirectoryInfo>();
            }

            SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return directory.GetDirectories(searchPattern, option)
                .Where(d => includeHidden || (d.Attributes & FileAttributes.Hidden) == 0)
                .ToList();
        }
    }
}
