// Stand-in for the CAD system's add-in helper library (SolidWorksTools.File.BitmapHandler): writes
// bitmaps embedded in an add-in assembly to files, for the command group's icon lists, and deletes
// those files when disposed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SolidWorksTools.File
{
    /// <summary>Writes embedded bitmaps to temporary files.</summary>
    public class BitmapHandler : IDisposable
    {
        private readonly List<string> files = new List<string>();

        /// <summary>
        /// Writes the manifest resource to a file in the temporary folder and returns its path;
        /// an empty string when the assembly holds no such resource.
        /// </summary>
        public string CreateFileFromResourceBitmap(string resourceName, Assembly assembly)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return string.Empty;
                }
                string path = Path.Combine(Path.GetTempPath(), resourceName);
                using (var file = System.IO.File.Create(path))
                {
                    stream.CopyTo(file);
                }
                files.Add(path);
                return path;
            }
        }

        /// <summary>Deletes the files written.</summary>
        public void Dispose()
        {
            foreach (var path in files)
            {
                try
                {
                    System.IO.File.Delete(path);
                }
                catch (IOException)
                {
                }
            }
            files.Clear();
        }
    }
}
