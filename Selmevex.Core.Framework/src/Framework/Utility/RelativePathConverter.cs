using System;
using System.IO;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>Turns a path into one relative to a root folder.</summary>
    public static class RelativePathConverter
    {
        /// <summary>
        /// The path relative to the root ("parts\a.prt", "..\b.prt"). Throws ArgumentException when
        /// the two cannot be related (no root, or another drive).
        /// </summary>
        public static string GetRelativePath(string root, string path)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A root folder and a path are needed.");
            }

            var rootUri = new Uri(AppendSeparator(Path.GetFullPath(root)));
            var pathUri = new Uri(Path.GetFullPath(path));
            if (rootUri.Scheme != pathUri.Scheme || !string.Equals(Path.GetPathRoot(Path.GetFullPath(root)), Path.GetPathRoot(Path.GetFullPath(path)), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("'" + path + "' cannot be reached from '" + root + "'.");
            }

            string relative = Uri.UnescapeDataString(rootUri.MakeRelativeUri(pathUri).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }

        private static string AppendSeparator(string folder)
        {
            return folder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? folder : folder + Path.DirectorySeparatorChar;
        }
    }
}
