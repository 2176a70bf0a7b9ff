/*
 * Builds axis-aligned bounding boxes from the points PkUtil.GetPoints returns for a kernel entity.
 * PkBoundingBoxS grows by per-axis minimum and maximum as points are added, gives the length of
 * its diagonal, and converts implicitly to the framework's BBox, where a box without points turns
 * into an empty BBox.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    /// <summary>
    /// Bounding boxes of kernel entities.
    /// </summary>
    [Serializable]
    public class CPkBoundingBoxLib
    {
        /// <summary>
        /// An axis-aligned box; empty until a point is added.
        /// </summary>
        public struct PkBoundingBoxS
        {
            public bool HasPoints;
            public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

            public void Add(double[] p)
            {
                // The first point sets both min and max; otherwise the zero defaults of the fields
                // would pull every box out to the origin.
                if (!HasPoints)
                {
                    MinX = MaxX = p[0];
                    MinY = MaxY = p[1];
                    MinZ = MaxZ = p[2];
                    HasPoints = true;
                    return;
                }

                MinX = Math.Min(MinX, p[0]);
                MinY = Math.Min(MinY, p[1]);
                MinZ = Math.Min(MinZ, p[2]);
                MaxX = Math.Max(MaxX, p[0]);
                MaxY = Math.Max(MaxY, p[1]);
                MaxZ = Math.Max(MaxZ, p[2]);
            }

            /// <summary>
            /// The length of the diagonal; 0 for an empty box.
            /// </summary>
            public double Size()
            {
                if (!HasPoints)
                {
                    return 0;
                }

                // For points (1,2,3) and (4,6,3) the box runs from (1,2,3) to (4,6,3), so dx=3,
                // dy=4, dz=0 and the size is 5.
                double dx = MaxX - MinX, dy = MaxY - MinY, dz = MaxZ - MinZ;
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            public static implicit operator BBox(PkBoundingBoxS box)
            {
                // HasPoints decides the result, so a box that never received a point becomes an
                // empty BBox rather than one at the origin.
                return box.HasPoints
                    ? new BBox(new Vector3d(box.MinX, box.MinY, box.MinZ), new Vector3d(box.MaxX, box.MaxY, box.MaxZ))
                    : new BBox();
            }
        }

        /// <summary>
        /// The box of a body, face or edge.
        /// </summary>
        public static PkBoundingBoxS OfEntity(int inEntityId)
        {
            var box = new PkBoundingBoxS();
            foreach (double[] p in PkUtil.GetPoints(inEntityId))
            {
                box.Add(p);
            }

            return box;
        }
    }
}
