using System;
using System.IO;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Where the application's files are: the root folder of the installation and the folder
    /// that holds the format adapters.
    /// </summary>
    public static class CoreFileUtility
    {
        /// <summary>
        /// The subfolder of the root that holds format adapters and their helper programs.
        /// </summary>
        private const string FormatFolderName = "Formats";

        private static string rootPath;

        /// <summary>
        /// The installation folder, ending with a directory separator. Unless set, this is the
        /// folder the application was started from.
        /// </summary>
        public static string GetRootPath()
        {
            string path = rootPath ?? AppDomain.CurrentDomain.BaseDirectory;
            return EndWithSeparator(path);
        }

        /// <summary>
        /// Points the application at another installation folder, e.g. the bin folder of a web
        /// application. Null goes back to the start folder.
        /// </summary>
        public static void SetRootPath(string path)
        {
            rootPath = string.IsNullOrEmpty(path) ? null : EndWithSeparator(path);
        }

        /// <summary>
        /// The folder of the format adapters, without a trailing separator: the "Formats" subfolder
        /// of the root when there is one, otherwise the root itself.
        /// </summary>
        public static string GetFormatPath()
        {
            string root = GetRootPath();
            string formatFolder = Path.Combine(root, FormatFolderName);
            return Directory.Exists(formatFolder)
                ? formatFolder
                : root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// True when the file carries the mark of the Internet zone: a "Zone.Identifier" stream
        /// (read as "file:Zone.Identifier") whose ZoneId is 3 (Internet) or 4 (restricted). Such a
        /// file is refused by the system until it is unblocked. A file without the mark, or whose
        /// mark cannot be read, is not blocked.
        /// </summary>
        public static bool IsFileBlocked(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            try
            {
                string zoneStream = fileName + ":Zone.Identifier";
                if (!File.Exists(zoneStream))
                {
                    return false;
                }

                foreach (string line in File.ReadAllLines(zoneStream))
                {
                    string[] parts = line.Split('=');
                    if (parts.Length == 2 && parts[0].Trim().Equals("ZoneId", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(parts[1].Trim(), out int zone))
                    {
                        return zone >= 3;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is NotSupportedException || e is ArgumentException)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// The name made safe as a file name on any system: characters that Windows or this
        /// system forbid in file names, and control characters, become '_'. Null gives "".
        /// </summary>
        public static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            var result = name.ToCharArray();
            for (int i = 0; i < result.Length; i++)
            {
                char c = result[i];
                if (char.IsControl(c) || "\\/:*?\"<>|".IndexOf(c) >= 0 || Array.IndexOf(invalid, c) >= 0)
                {
                    result[i] = '_';
                }
            }

            return new string(result);
        }

        private static string EndWithSeparator(string path)
        {
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                || path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                return path;
            }

            return path + Path.DirectorySeparatorChar;
        }
    }
}
