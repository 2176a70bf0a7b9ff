/*
 * Holds one part's cached B-rep byte arrays and mesh objects in memory, in two dictionaries keyed
 * by process key. A single lock guards both dictionaries, so calls from different threads take
 * turns. Setters replace any earlier entry under the same key. Getters and deletes treat a null or
 * unknown key as absent. WriteBreps saves only the B-reps to disk; meshes stay in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Selmevex.Core.Component.Caching.Interfaces.Documents;

namespace Selmevex.Core.Component.Caching.Implementation.Documents
{
    /// <summary>
    /// A part's cache document held in memory.
    /// </summary>
    internal class CachePartDocument : ICachePartDocument
    {
        private readonly Dictionary<string, byte[]> breps = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, object> meshes = new Dictionary<string, object>();
        private readonly object sync = new object();

        public bool SetBRepData(string processKey, byte[] brepData)
        {
            // A null key or null data is refused with false and leaves any earlier entry
            // untouched.
            if (processKey == null || brepData == null)
            {
                return false;
            }
            lock (sync)
            {
                // The array is stored as given, not copied.
                breps[processKey] = brepData;
            }
            return true;
        }

        public byte[] GetBrepData(string processKey)
        {
            lock (sync)
            {
                return processKey != null && breps.TryGetValue(processKey, out byte[] data) ? data : null;
            }
        }

        public bool DeleteBRepData(string processKey)
        {
            lock (sync)
            {
                return processKey != null && breps.Remove(processKey);
            }
        }

        public bool SetMeshData(string processKey, object owner, object meshData)
        {
            if (processKey == null || meshData == null)
            {
                return false;
            }
            lock (sync)
            {
                meshes[processKey] = meshData;
            }
            return true;
        }

        public object GetMeshData(string processKey)
        {
            lock (sync)
            {
                return processKey != null && meshes.TryGetValue(processKey, out object mesh) ? mesh : null;
            }
        }

        public bool DeleteMeshData(string processKey)
        {
            lock (sync)
            {
                return processKey != null && meshes.Remove(processKey);
            }
        }

        /// <summary>
        /// Writes each stored B-rep to "&lt;process key&gt;.brep" in the folder, which is created.
        /// </summary>
        internal void WriteBreps(string folder)
        {
            lock (sync)
            {
                // A part with no B-reps returns here before its folder is created, so it leaves no
                // empty folder behind.
                if (breps.Count == 0)
                {
                    return;
                }
                Directory.CreateDirectory(folder);
                foreach (KeyValuePair<string, byte[]> brep in breps)
                {
                    // An existing file with the same name is overwritten. The lock stays held
                    // through every write, so stores made meanwhile wait until writing ends.
                    File.WriteAllBytes(Path.Combine(folder, brep.Key + ".brep"), brep.Value);
                }
            }
        }
    }
}
