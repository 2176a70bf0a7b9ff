using System;
using System.IO;
using Selmevex.Core.Component.Caching.Interfaces.Manager;

namespace Selmevex.Core.Component.Caching.Implementation.Manager
{
    public partial class CoreCacheManager
    {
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
