using System;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A 2D point or offset in double precision. The text form is "x y", culture-neutral.
    /// </summary>
    [Serializable]
    public class Vector2d
    {
        public Vector2d()
        {
        }

        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Parses the text written by ToString; missing numbers stay 0.
        /// </summary>
        public Vector2d(string text)
        {
            double[] values = Vector3d.ParseDoubles(text);
            if (values.Length > 0) X = values[0];
            if (values.Length > 1) Y = values[1];
        }

        public double X { get; set; }

        public double Y { get; set; }

        public override string ToString()
        {
            return Vector3d.Format(X) + " " + Vector3d.Format(Y);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector2d other && X.Equals(other.X) && Y.Equals(other.Y);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (X.GetHashCode() * 397) ^ Y.GetHashCode();
            }
        }
    }
}
