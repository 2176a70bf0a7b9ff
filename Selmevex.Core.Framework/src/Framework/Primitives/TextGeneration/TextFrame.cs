using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.TextGeneration
{
    /// <summary>
    /// A 2D drawing frame in a 3D plane: the origin, a right and an up direction in the plane, and
    /// the size of one text unit.
    /// </summary>
    internal sealed class TextFrame
    {
        private readonly Vector3d origin;
        private readonly Vector3d right;
        private readonly Vector3d up;

        /// <summary>
        /// The up direction is made perpendicular to the normal; right is up × normal, so right,
        /// up and normal form a right-handed set.
        /// </summary>
        public TextFrame(Vector3d origin, Vector3d normal, Vector3d upDirection, double scale)
        {
            this.origin = origin == null ? new Vector3d() : new Vector3d(origin);
            Vector3d n = normal == null ? new Vector3d(0, 0, 1) : normal.Normalize();
            if (n.Length() == 0)
            {
                n = new Vector3d(0, 0, 1);
            }

            Vector3d u = upDirection == null ? new Vector3d(0, 1, 0) : new Vector3d(upDirection);
            up = u.ScaleAndAdd(n, -u.Dot(n)).NormalizeInPlace();
            if (up.Length() == 0)
            {
                up = n.AnyOrthogonalVector();
            }

            right = up.Cross(n).NormalizeInPlace();
            Scale = scale;
        }

        /// <summary>
        /// Metres per text unit.
        /// </summary>
        public double Scale { get; }

        /// <summary>
        /// The point u to the right of and v above the origin, in metres.
        /// </summary>
        public Vector3d At(double u, double v)
        {
            return origin.ScaleAndAdd(right, u).ScaleAndAdd(up, v);
        }

        public double U(Vector3d point)
        {
            return new Vector3d(origin, point).Dot(right);
        }

        public double V(Vector3d point)
        {
            return new Vector3d(origin, point).Dot(up);
        }
    }
}
