using System;
using System.Collections.Generic;
using System.IO;
using Selmevex.Core.Component.Caching.Implementation.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Manager;

namespace Selmevex.Core.Component.Caching.Implementation.Manager
{
    /// <summary>
    /// The one cache manager of the process. It knows the cache mode and hands out the cache
    /// document of a part by its key (the part id). Cached data is written under a file store
    /// folder, one folder per cache location and, in it, one per part key.
    /// </summary>
    public class CoreCacheManager
    {
        private static readonly CoreCacheManager instance = new CoreCacheManager();

        private readonly Dictionary<string, object> documents = new Dictionary<string, object>();
        private readonly object sync = new object();
        private ECacheMode cacheMode = ECacheMode.NoCache;
        private string fileStore;
        private string cacheLocation;
        private bool terminated;

        private CoreCacheManager()
        {
        }

        public static CoreCacheManager Instance
        {
            get { return instance; }
        }

        public ECacheMode GetCacheMode()
        {
            return cacheMode;
        }

        /// <summary>
        /// The cache document kept under the key, created on first use.
        /// </summary>
        public object GetCacheDocument(string key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            lock (sync)
            {
                if (!documents.TryGetValue(key, out object document))
                {
                    document = new CachePartDocument();
                    documents.Add(key, document);
                }
                return document;
            }
        }

        /// <summary>
        /// Raised when cached data cannot be written or removed.
        /// </summary>
        public event EventHandler<CacheErrorEventArgs> CacheError;

        /// <summary>
        /// Sets (and creates) the folder the cache locations are kept in. False when it cannot be
        /// created or the manager is terminated.
        /// </summary>
        public bool SetCacheFileStore(string folder)
        {
            if (terminated || string.IsNullOrEmpty(folder))
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(folder);
                fileStore = folder;
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the location the cached data goes to: a folder of that name in the file store (or
        /// the path itself when rooted), created when absent and emptied first when
        /// <paramref name="deleteExisting"/> is true.
        /// </summary>
        public bool SetCacheLocation(string location, bool deleteExisting)
        {
            if (terminated || string.IsNullOrEmpty(location))
            {
                return false;
            }
            try
            {
                string folder = LocationFolder(location);
                if (deleteExisting && Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                Directory.CreateDirectory(folder);
                cacheLocation = location;
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The location last set, or null.
        /// </summary>
        public string GetCacheLocation()
        {
            return cacheLocation;
        }

        /// <summary>
        /// Writes the data of all cache documents into the current location. False (and
        /// <see cref="CacheError"/>) when a file cannot be written; true when there is nothing to write.
        /// </summary>
        public bool FlushCacheDocuments()
        {
            lock (sync)
            {
                if (documents.Count == 0)
                {
                    return true;
                }
                if (terminated || cacheLocation == null)
                {
                    return false;
                }
                try
                {
                    string folder = LocationFolder(cacheLocation);
                    foreach (KeyValuePair<string, object> document in documents)
                    {
                        ((CachePartDocument)document.Value).WriteBreps(Path.Combine(folder, document.Key));
                    }
                    return true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    CacheError?.Invoke(this, new CacheErrorEventArgs(e));
                    return false;
                }
            }
        }

        /// <summary>
        /// Drops all cache documents; with <paramref name="deleteFiles"/> their folders in the
        /// current location go too. False (and <see cref="CacheError"/>) when a folder cannot be removed.
        /// </summary>
        public bool ClearCacheDocuments(bool deleteFiles)
        {
            lock (sync)
            {
                var keys = new List<string>(documents.Keys);
                documents.Clear();
                if (!deleteFiles || cacheLocation == null)
                {
                    return true;
                }
                try
                {
                    string folder = LocationFolder(cacheLocation);
                    foreach (string key in keys)
                    {
                        string partFolder = Path.Combine(folder, key);
                        if (Directory.Exists(partFolder))
                        {
                            Directory.Delete(partFolder, true);
                        }
                    }
                    return true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    CacheError?.Invoke(this, new CacheErrorEventArgs(e));
                    return false;
                }
            }
        }

        /// <summary>
        /// Stops the manager for good: no store or location can be set afterwards. With
        /// <paramref name="deleteStore"/> the file store folder is removed.
        /// </summary>
        public void Terminate(bool deleteStore)
        {
            lock (sync)
            {
                terminated = true;
                if (deleteStore && fileStore != null && Directory.Exists(fileStore))
                {
                    try
                    {
                        Directory.Delete(fileStore, true);
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        CacheError?.Invoke(this, new CacheErrorEventArgs(e));
                    }
                }
            }
        }

        private string LocationFolder(string location)
        {
            if (Path.IsPathRooted(location))
            {
                return location;
            }
            return Path.Combine(fileStore ?? Path.Combine(Path.GetTempPath(), "SelmevexCache"), location);
        }
    

        /// <summary>Switches the cache on (file) or off; false once the manager is terminated.</summary>
        public bool SetCacheMode(ECacheMode mode)
        {
            if (terminated)
            {
                return false;
            }

            cacheMode = mode;
            return true;
        }

        /// <summary>
        /// Deletes what is cached under the location (a missing location counts as deleted); the
        /// current cache location is left in place, empty.
        /// </summary>
        public bool DeleteCacheLocation(string location)
        {
            if (terminated || string.IsNullOrEmpty(location))
            {
                return false;
            }

            try
            {
                string folder = LocationFolder(location);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                if (location == cacheLocation)
                {
                    Directory.CreateDirectory(folder);
                }

                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
        }
    }
}
