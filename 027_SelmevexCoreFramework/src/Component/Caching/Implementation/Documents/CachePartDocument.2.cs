using System;
using System.Collections.Generic;
using System.IO;

namespace Selmevex.Core.Component.Caching.Implementation.Documents
{
    internal partial class CachePartDocument
    {
        /// <summary>
        /// Writes each stored B-rep to "&lt;process key&gt;.brep" in the folder, which is created.
        /// </summary>
        internal void WriteBreps(string folder)
        {
            lock (sync)
            {
                if (breps.Count == 0)
                {
                    return;
                }
                Directory.CreateDirectory(folder);
                foreach (KeyValuePair<string, byte[]> brep in breps)
                {
                    File.WriteAllBytes(Path.Combine(folder, brep.Key + ".brep"), brep.Value);
                }
            }
        }
    }
}
