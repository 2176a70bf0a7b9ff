using System;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// A vertex or normal of a <see cref="Primitives"/> object. It never changes once made, so it
    /// can be shared between primitives and used as a dictionary key.
    /// </summary>
    [Serializable]
    public sealed class ImmutablePrimitiveCoord
    {
        public ImmutablePrimitiveCoord(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public ImmutablePrimitiveCoord(Coords3f coords)
            : this(coords.x, coords.y, coords.z)
        {
        }

        public float X { get; }

        public float Y { get; }

        public float Z { get; }

        public Coords3f ToCoords3f()
        {
            return new Coords3f(X, Y, Z);
        }

        public Vector3d ToPoint3d()
        {
            return new Vector3d(X, Y, Z);
        }

        public override bool Equals(object obj)
        {
            return obj is ImmutablePrimitiveCoord other && X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = X.GetHashCode();
                hash = (hash * 397) ^ Y.GetHashCode();
                return (hash * 397) ^ Z.GetHashCode();
            }
        }

        public override string ToString()
        {
            return ToPoint3d().ToString();
        }
    }
}
