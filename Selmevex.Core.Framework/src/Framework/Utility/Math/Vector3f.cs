using Selmevex.Core.Framework.Primitives.Mesh;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// Single-precision vector arithmetic on mesh coordinates.
    /// </summary>
    public static class Vector3f
    {
        /// <summary>
        /// a - b.
        /// </summary>
        public static Coords3f Minus(Coords3f a, Coords3f b)
        {
            return new Coords3f(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Coords3f Cross(Coords3f a, Coords3f b)
        {
            return new Coords3f(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Dot(Coords3f a, Coords3f b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static float Length(Coords3f a)
        {
            return (float)System.Math.Sqrt(Dot(a, a));
        }

        /// <summary>
        /// a multiplied by factor.
        /// </summary>
        public static Coords3f Scale(Coords3f a, float factor)
        {
            return new Coords3f(a.x * factor, a.y * factor, a.z * factor);
        }

        /// <summary>
        /// Whether the two points differ by at most the tolerance in each coordinate.
        /// </summary>
        public static bool SameCoords(Coords3f a, Coords3f b, float tolerance)
        {
            return System.Math.Abs(a.x - b.x) <= tolerance && System.Math.Abs(a.y - b.y) <= tolerance && System.Math.Abs(a.z - b.z) <= tolerance;
        }
    }
}
