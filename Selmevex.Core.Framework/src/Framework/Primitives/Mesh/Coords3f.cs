using System;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// A single-precision 3D coordinate used for mesh positions and normals.
    /// </summary>
    [Serializable]
    public struct Coords3f
    {
        public float x;
        public float y;
        public float z;

        public Coords3f(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Coords3f(double x, double y, double z)
            : this((float)x, (float)y, (float)z)
        {
        }

        /// <summary>
        /// The vector narrowed to single precision.
        /// </summary>
        public Coords3f(Vector3d vector)
            : this(vector.X, vector.Y, vector.Z)
        {
        }
    }
}
