using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// An entity that keeps several variants of its data (for example one tessellation per
    /// variant slot) and has one of them active.
    /// </summary>
    public interface ICadVariant
    {
        /// <summary>
        /// How many variant slots the entity holds.
        /// </summary>
        int NumberOfVariants { get; set; }

        /// <summary>
        /// The slot that is currently in use.
        /// </summary>
        int ActiveVariantKey { get; set; }
    }
}
