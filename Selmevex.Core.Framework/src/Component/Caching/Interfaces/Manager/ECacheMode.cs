using System;

namespace Selmevex.Core.Component.Caching.Interfaces.Manager
{
    /// <summary>
    /// Where the heavy data of parts (B-reps and meshes) is kept. All names but
    /// <see cref="File"/> mean that there is no cache and the data stays with the parts.
    /// </summary>
    public enum ECacheMode
    {
        NoCache = 0,
        noCache = NoCache,
        ENoCache = NoCache,
        None = NoCache,
        NONE = NoCache,
        Off = NoCache,
        OFF = NoCache,
        eCachingOff = NoCache,

        /// <summary>
        /// Only the recipe is kept; no geometry is cached.
        /// </summary>
        RecipeOnly = NoCache,

        /// <summary>
        /// The heavy data is held by one cache document per part.
        /// </summary>
        File = 1
    }
}
