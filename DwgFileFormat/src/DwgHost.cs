#define AC_FULL
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
#if AC_FULL
using System.IO;
#endif
using System.Reflection;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Derived from the DWG SDK example to provide a minimal host environment.
    /// </summary>
    [Obfuscation(Exclude = true)]
    class DwgHost : HostApplicationServices
    {
        public override string FindFile(
          string fileName,
          Database database,
          FindFileHint hint
        )
        {
            // If fileName has no extension, add one, depending upon the hint
            if (!fileName.Contains("."))
            {
                string ext = "";
                switch (hint)
                {
                    case FindFileHint.CompiledShapeFile:
                        ext = ".shx";
                        break;
                    case FindFileHint.TrueTypeFontFile:
                        ext = ".ttf";
                        break;
                    case FindFileHint.FontMapFile:
                        ext = ".fmp";
                        break;
                    case FindFileHint.PatternFile:
                        ext = ".pat";
                        break;
                    case FindFileHint.ArxApplication:
                        ext = ".dbx";
                        break;
                    case FindFileHint.XRefDrawing:
                        ext = ".dwg";
                        break;
                }
                fileName += ext;
            }
            return SearchPath(fileName);
        }

        /// <summary>
        /// Search Path
        /// Searches for a file by searching first in the local directory,
        /// then in the folders specified in the Windows path variable.
        /// </summary>
        string SearchPath(string fileName)
        {
            string fullPath;
            // Start by seeing if the file name specifies path information and
            // has the correct extension.
            if (File.Exists(fileName))
                return fileName;

            // Next, look in the application's starting directory
            string wkDir =
              Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (File.Exists(wkDir + @"\" + fileName))
                return wkDir + @"\" + fileName;

            // It wasn't found so search the Windows path map
            string winPath =
              Environment.GetEnvironmentVariable("Path");
            string[] paths = winPath.Split(new char[] { ';' });
            foreach (string dir in paths)
            {
                try
                {
                    // We'll call GetFullPath to get rid of any "..", if any
                    fullPath = Path.GetFullPath(dir + @"\" + fileName);
                    if (File.Exists(fullPath))
                        return fullPath;
                }
                catch (ArgumentException Arg)
                {
                    System.Console.WriteLine("GetFullPath failed" + Arg);
                }
            }

            // if error then last resort is to look in the windows fonts folder, 
            // just in case this is a font look-up
            string fontsFolder =
              Environment.GetEnvironmentVariable("SystemRoot");
            fontsFolder += @"\Fonts\";
            if (File.Exists(fontsFolder + fileName))
                return fontsFolder + fileName;

            // Give up, we didn't find the file
            return "";
        }
    }
}
