/*
 * A value-like pair of display switches, copied with Clone and compared by both flags.
 */
using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The scene's display switches: wireframe and transparency.</summary>
    public class RenderSettings : IEquatable<RenderSettings>
    {
        public bool Wireframe { get; set; }

        public bool Transparent { get; set; }

        public RenderSettings Clone()
        {
            return new RenderSettings { Wireframe = Wireframe, Transparent = Transparent };
        }

        public bool Equals(RenderSettings other)
        {
            return other != null && other.Wireframe == Wireframe && other.Transparent == Transparent;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RenderSettings);
        }

        public override int GetHashCode()
        {
            // Packs the flags into bits: wireframe alone gives 1 and both give 3, so equal
            // settings always hash alike.
            return (Wireframe ? 1 : 0) | (Transparent ? 2 : 0);
        }
    }
}
