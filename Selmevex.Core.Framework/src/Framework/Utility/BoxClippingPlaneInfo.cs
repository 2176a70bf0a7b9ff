using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The state of the box cross-section tool of a view: six box planes, each with an enabled
    /// flag, four corner points and its transform, placement and coordinate system; which plane is
    /// primary, the margin around the box, and the occurrences the clipping leaves alone.
    /// </summary>
    [Serializable]
    public class BoxClippingPlaneInfo
    {
        public const int PlaneCount = 6;

        public int primaryClippingPlane;
        public float margin;
        public readonly bool[] enabled = new bool[PlaneCount];
        public readonly Vector3d[] v0 = NewVectors();
        public readonly Vector3d[] v1 = NewVectors();
        public readonly Vector3d[] v2 = NewVectors();
        public readonly Vector3d[] v3 = NewVectors();
        public readonly Matrix4x4[] transform = NewMatrices();
        public readonly Matrix4x4[] placement = NewMatrices();
        public readonly Matrix4x4[] coordinateSystem = NewMatrices();
        public readonly HashSet<int> disabledClippingOccurrenceIds = new HashSet<int>();

        /// <summary>
        /// A copy that shares no vector, matrix or set with this one.
        /// </summary>
        public BoxClippingPlaneInfo DeepCopy()
        {
            var copy = new BoxClippingPlaneInfo
            {
                primaryClippingPlane = primaryClippingPlane,
                margin = margin
            };
            for (int i = 0; i < PlaneCount; i++)
            {
                copy.enabled[i] = enabled[i];
                copy.v0[i].Set(v0[i]);
                copy.v1[i].Set(v1[i]);
                copy.v2[i].Set(v2[i]);
                copy.v3[i].Set(v3[i]);
                copy.transform[i].Set(transform[i]);
                copy.placement[i].Set(placement[i]);
                copy.coordinateSystem[i].Set(coordinateSystem[i]);
            }

            copy.disabledClippingOccurrenceIds.UnionWith(disabledClippingOccurrenceIds);
            return copy;
        }

        private static Vector3d[] NewVectors()
        {
            var vectors = new Vector3d[PlaneCount];
            for (int i = 0; i < PlaneCount; i++)
            {
                vectors[i] = new Vector3d();
            }

            return vectors;
        }

        private static Matrix4x4[] NewMatrices()
        {
            var matrices = new Matrix4x4[PlaneCount];
            for (int i = 0; i < PlaneCount; i++)
            {
                matrices[i] = new Matrix4x4();
            }

            return matrices;
        }
    }
}
