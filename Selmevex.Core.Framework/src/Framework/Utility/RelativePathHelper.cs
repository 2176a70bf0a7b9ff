using System;
using System.IO;
using Selmevex.Core.Framework.Factory;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Writes file paths of a project relative to the project folder, as "$(projectroot)\..."
    /// (the preprocessor variable "projectroot"), and back.
    /// </summary>
    public static class RelativePathHelper
    {
        private const string ProjectRootVariable = "$(projectroot)";

        /// <summary>The path as "$(projectroot)\relative" when it can be reached from the project folder; else unchanged.</summary>
        public static string GetRelativePath(string path)
        {
            string root = ProjectRoot;
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path) || path.StartsWith(ProjectRootVariable, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            try
            {
                return Path.Combine(ProjectRootVariable, RelativePathConverter.GetRelativePath(root, path));
            }
            catch (ArgumentException)
            {
                return path;
            }
        }

        /// <summary>The path with the project folder put back; restored tells whether it was relative.</summary>
        public static string GetAbsolutePath(string path, out bool restored)
        {
            restored = !string.IsNullOrEmpty(path) && path.IndexOf(ProjectRootVariable, StringComparison.OrdinalIgnoreCase) >= 0;
            if (!restored)
            {
                return path;
            }

            string expanded = new ScriptPreprocessor(CoreToolkitFactory.Instance.PreprocessorVariables).Process(path);
            return expanded.IndexOf(ProjectRootVariable, StringComparison.OrdinalIgnoreCase) >= 0 ? expanded : Path.GetFullPath(expanded);
        }

        private static string ProjectRoot
        {
            get
            {
                string root;
                return CoreToolkitFactory.Instance.PreprocessorVariables.TryGetValue("projectroot", out root) ? root : null;
            }
        }
    }
}
