using System;
using System.Globalization;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// An axis-aligned bounding box. A new box is empty (Min above Max) until a point is added.
    /// Added points are copied, never kept. The text form is "minX minY minZ maxX maxY maxZ";
    /// an empty box is written as an empty string.
    /// </summary>
    [Serializable]
    public class BBox
    {
        private Vector3d min = new Vector3d();
        private Vector3d max = new Vector3d();

        public BBox()
        {
            SetEmpty();
        }

        /// <summary>
        /// A box with copies of the two corners.
        /// </summary>
        public BBox(Vector3d min, Vector3d max)
        {
            this.min = new Vector3d(min);
            this.max = new Vector3d(max);
        }

        public Vector3d Min
        {
            get => min;
            set => min = value;
        }

        public Vector3d Max
        {
            get => max;
            set => max = value;
        }

        /// <summary>
        /// Length of the diagonal from Min to Max; 0 for an empty box.
        /// </summary>
        public double DiagonalSize => IsEmpty() ? 0.0 : min.DistanceBetween(max);

        public bool IsEmpty()
        {
            return min.X > max.X || min.Y > max.Y || min.Z > max.Z;
        }

        public void SetEmpty()
        {
            min = new Vector3d(double.MaxValue, double.MaxValue, double.MaxValue);
            max = new Vector3d(double.MinValue, double.MinValue, double.MinValue);
        }

        /// <summary>
        /// Copies the corners of another box.
        /// </summary>
        public void Set(BBox other)
        {
            min = new Vector3d(other.Min);
            max = new Vector3d(other.Max);
        }

        public void Add(Vector3d point)
        {
            Add(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Grows this box to hold another one; an empty box adds nothing.
        /// </summary>
        public void Add(BBox other)
        {
            if (other == null || other.IsEmpty())
            {
                return;
            }

            Add(other.Min);
            Add(other.Max);
        }

        /// <summary>
        /// Adds the point (x, y, z) after mapping it through <paramref name="transform"/>.
        /// </summary>
        public void AddTransformed(double x, double y, double z, Matrix4x4 transform)
        {
            Add(transform.TransformPosition(new Vector3d(x, y, z)));
        }

        public Vector3d Center()
        {
            return min.MidPoint(max);
        }

        /// <summary>
        /// The largest side of the box; 0 for an empty box.
        /// </summary>
        public double Size()
        {
            if (IsEmpty())
            {
                return 0.0;
            }

            return System.Math.Max(max.X - min.X, System.Math.Max(max.Y - min.Y, max.Z - min.Z));
        }

        /// <summary>
        /// Replaces this box by the box around its eight corners after the transform.
        /// </summary>
        public void Transform(Matrix4x4 transform)
        {
            if (IsEmpty())
            {
                return;
            }

            var lo = new Vector3d(min);
            var hi = new Vector3d(max);
            SetEmpty();
            for (int corner = 0; corner < 8; corner++)
            {
                AddTransformed(
                    (corner & 1) == 0 ? lo.X : hi.X,
                    (corner & 2) == 0 ? lo.Y : hi.Y,
                    (corner & 4) == 0 ? lo.Z : hi.Z,
                    transform);
            }
        }

        /// <summary>
        /// Reads the text written by ToString. Anything other than six numbers gives an empty box.
        /// </summary>
        public void FromString(string text)
        {
            double[] values = Vector3d.ParseDoubles(text);
            if (values.Length != 6)
            {
                SetEmpty();
                return;
            }

            min = new Vector3d(values[0], values[1], values[2]);
            max = new Vector3d(values[3], values[4], values[5]);
        }

        public override string ToString()
        {
            return IsEmpty() ? string.Empty : min + " " + max;
        }

        /// <summary>
        /// Like ToString, rounded to <paramref name="significantDigits"/> significant digits.
        /// </summary>
        public string ToString(int significantDigits)
        {
            if (IsEmpty())
            {
                return string.Empty;
            }

            string format = "G" + significantDigits.ToString(CultureInfo.InvariantCulture);
            double[] values = { min.X, min.Y, min.Z, max.X, max.Y, max.Z };
            var parts = new string[6];
            for (int i = 0; i < 6; i++)
            {
                parts[i] = values[i].ToString(format, CultureInfo.InvariantCulture);
            }

            return string.Join(" ", parts);
        }

        private void Add(double x, double y, double z)
        {
            min.Set(System.Math.Min(min.X, x), System.Math.Min(min.Y, y), System.Math.Min(min.Z, z));
            max.Set(System.Math.Max(max.X, x), System.Math.Max(max.Y, y), System.Math.Max(max.Z, z));
        }

        /// <summary>
        /// Whether the other box lies inside this one (edges may touch). An empty box encloses
        /// nothing and is enclosed by nothing.
        /// </summary>
        public bool Encloses(BBox other)
        {
            return Encloses(other, 0.0);
        }

        /// <summary>
        /// Whether the other box lies inside this one grown by the tolerance on every side.
        /// </summary>
        public bool Encloses(BBox other, double tolerance)
        {
            if (other == null || IsEmpty() || other.IsEmpty())
            {
                return false;
            }
            return other.Min.X >= Min.X - tolerance && other.Min.Y >= Min.Y - tolerance && other.Min.Z >= Min.Z - tolerance
                   && other.Max.X <= Max.X + tolerance && other.Max.Y <= Max.Y + tolerance && other.Max.Z <= Max.Z + tolerance;
        }
    }
}
