using System;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A directed line through two points.
    /// </summary>
    public class Axis
    {
        public Axis(Vector3d start, Vector3d end)
        {
            Start = new Vector3d(start);
            End = new Vector3d(end);
        }

        public Vector3d Start { get; }

        public Vector3d End { get; }

        /// <summary>
        /// How far the box reaches along the axis direction: the distance between the smallest
        /// and largest projections of its eight corners. 0 for an empty box or a zero-length axis.
        /// </summary>
        public double CalculateBoxSpreadOnAxis(BBox box)
        {
            Vector3d direction = End.Subtract(Start);
            double length = direction.Length();
            if (box == null || box.IsEmpty() || length < 1.0E-12)
            {
                return 0.0;
            }
            direction = direction.Scale(1.0 / length);

            double low = double.MaxValue, high = double.MinValue;
            foreach (double x in new[] { box.Min.X, box.Max.X })
            {
                foreach (double y in new[] { box.Min.Y, box.Max.Y })
                {
                    foreach (double z in new[] { box.Min.Z, box.Max.Z })
                    {
                        double along = new Vector3d(x, y, z).Subtract(Start).Dot(direction);
                        low = System.Math.Min(low, along);
                        high = System.Math.Max(high, along);
                    }
                }
            }
            return high - low;
        }
    }
}
