using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// A face of a mesh: its persistent id, its own colour if it has one, and its triangle strips.
    /// </summary>
    public interface ITriStripFace
    {
        int FacePid { get; set; }

        Color4f Color { get; set; }

        bool HasColorAttribute { get; set; }

        List<TriStrip> StripData { get; }
    }
}
