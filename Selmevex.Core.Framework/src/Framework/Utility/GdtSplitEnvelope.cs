using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A planar quadrilateral around part of a tolerance annotation's graphics, given by its four
    /// corners. The split tool reads the corners in the slot order p[2], p[3], p[0], p[1]: from
    /// p[2] to p[3] runs the x axis, from p[2] to p[0] the y axis.
    /// </summary>
    public class GdtSplitEnvelope
    {
        /// <summary>
        /// The corners of the envelope.
        /// </summary>
        public Vector3d[] p;

        public GdtSplitEnvelope(Vector3d[] corners)
        {
            p = corners;
        }
    }
}
