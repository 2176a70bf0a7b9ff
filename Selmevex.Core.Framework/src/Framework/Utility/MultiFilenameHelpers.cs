using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A step that reads several files keeps them in one file name string: the names joined by
    /// '|', led by a '|' that marks the string as a list, e.g. "|C:\a.prt|C:\b.prt". '|' cannot
    /// occur in a Windows file name. Users see such a list as quoted names separated by spaces.
    /// </summary>
    public static class MultiFilenameHelpers
    {
        private const char Separator = '|';

        public static bool IsMultiFileEncodedString(string fileNames)
        {
            return !string.IsNullOrEmpty(fileNames) && fileNames[0] == Separator;
        }

        /// <summary>
        /// The names of an encoded list, in order; empty entries are kept. A string that is not
        /// an encoded list is returned as the only name.
        /// </summary>
        public static List<string> DecodeMultipleFilenames(string encodedFileNames)
        {
            if (!IsMultiFileEncodedString(encodedFileNames))
            {
                return new List<string> { encodedFileNames };
            }

            return encodedFileNames.Substring(1).Split(Separator).ToList();
        }

        public static string EncodeMultipleFilenames(IEnumerable<string> fileNames)
        {
            var builder = new StringBuilder();
            foreach (string fileName in fileNames)
            {
                builder.Append(Separator).Append(fileName);
            }
            return builder.Length == 0 ? Separator.ToString() : builder.ToString();
        }

        /// <summary>
        /// An encoded list is returned as it is. Any other text is read as names the way a user
        /// types them (quoted names separated by spaces, or one plain name) and encoded.
        /// </summary>
        public static string EnsureMultiFileEncodedString(string fileNames)
        {
            if (IsMultiFileEncodedString(fileNames))
            {
                return fileNames;
            }

            return EncodeMultipleFilenames(ParseUserText(fileNames));
        }

        /// <summary>
        /// The one name a string stands for: the first name of an encoded list, or the text
        /// without the quotes and spaces a user may have put around it.
        /// </summary>
        public static string EnsureSingleFileString(string fileNames)
        {
            if (IsMultiFileEncodedString(fileNames))
            {
                return DecodeMultipleFilenames(fileNames).First();
            }

            return fileNames?.Trim().Trim('"');
        }

        /// <summary>
        /// The file name without its folder, or for a list the quoted names without folders,
        /// separated by spaces. Invalid path characters throw ArgumentException.
        /// </summary>
        public static string GetFilenameTextForUserPresentationNoPath(string fileNames)
        {
            if (!IsMultiFileEncodedString(fileNames))
            {
                return Path.GetFileName(fileNames);
            }

            return string.Join(" ", DecodeMultipleFilenames(fileNames).Select(name => "\"" + Path.GetFileName(name) + "\""));
        }

        /// <summary>The file name with its folder, or for a list the quoted names separated by spaces.</summary>
        public static string GetFilenameTextForUserPresentation(string fileNames)
        {
            if (!IsMultiFileEncodedString(fileNames))
            {
                return fileNames;
            }

            return FormatFilenameTextForUserPresentation(DecodeMultipleFilenames(fileNames));
        }

        /// <summary>One name as it is; several as quoted names separated by spaces.</summary>
        public static string FormatFilenameTextForUserPresentation(IList<string> fileNames)
        {
            if (fileNames == null || fileNames.Count == 0)
            {
                return string.Empty;
            }

            return fileNames.Count == 1 ? fileNames[0] : string.Join(" ", fileNames.Select(name => "\"" + name + "\""));
        }

        /// <summary>
        /// The file name text a user chose (quoted names separated by spaces, or one plain name),
        /// as the step stores it: an encoded list when the step's format takes several files, when
        /// the step already held a list, or when more than one name was chosen; otherwise the one
        /// name as it is.
        /// </summary>
        public static string EncodeMultipleFilenamesFromUserText(Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs args, string userText, string previousFileNames)
        {
            var names = ParseUserText(userText);
            var format = args == null ? null : Selmevex.Core.Framework.Factory.CoreToolkitFactory.Instance.GetFormat(args.SpecifiedFormatId) as Selmevex.Core.Framework.Formats.ICadFileFormat;

            if (names.Count > 1 || IsMultiFileEncodedString(previousFileNames) || (format != null && format.SupportsMultipleFiles()))
            {
                return EncodeMultipleFilenames(names);
            }

            return names[0];
        }

        private static List<string> ParseUserText(string text)
        {
            var names = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                names.Add(text ?? string.Empty);
                return names;
            }

            string trimmed = text.Trim();
            if (trimmed.IndexOf('"') < 0)
            {
                names.Add(trimmed);
                return names;
            }

            // Each pair of quotes encloses one name; text outside the quotes is ignored.
            int start = trimmed.IndexOf('"');
            while (start >= 0)
            {
                int end = trimmed.IndexOf('"', start + 1);
                if (end < 0)
                {
                    names.Add(trimmed.Substring(start + 1));
                    break;
                }

                names.Add(trimmed.Substring(start + 1, end - start - 1));
                start = trimmed.IndexOf('"', end + 1);
            }
            return names;
        }
    }
}
