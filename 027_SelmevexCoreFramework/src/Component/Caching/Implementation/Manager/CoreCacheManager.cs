using System;
using System.Collections.Generic;
using Selmevex.Core.Component.Caching.Implementation.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Manager;

namespace Selmevex.Core.Component.Caching.Implementation.Manager
{
    /// <summary>
    /// The one cache manager of the process. It knows the cache mode and hands out the cache
    /// document of a part by its key (the part id).
    /// </summary>
    public partial class CoreCacheManager
    {
        private static readonly CoreCacheManager instance = new CoreCacheManager();

        private readonly Dictionary<string, object> documents = new Dictionary<string, object>();
        private readonly object sync = new object();
        private ECacheMode cacheMode = ECacheMode.NoCache;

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
    }
}
