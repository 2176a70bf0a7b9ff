using System.IO;
using System.Runtime.CompilerServices;

namespace Selmevex.Tests
{
    /// <summary>
    /// The repository's examples folder, found from this source file.
    /// </summary>
    internal static class Examples
    {
        /// <summary>
        /// The full path of a file in the examples folder.
        /// </summary>
        public static string FullPath(string name)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "..", "examples", name));
        }

        private static string SourceFile([CallerFilePath] string path = null) => path;
    }
}
