using System;
using System.Globalization;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A mutable 3D point or direction in double precision. Methods without "InPlace" return a new
    /// vector; the "InPlace" ones change this vector and return it for chaining. The text form is
    /// three culture-neutral numbers separated by spaces, "x y z".
    /// </summary>
    [Serializable]
    public class Vector3d
    {
        public Vector3d()
        {
        }

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3d(Vector3d other)
        {
            Set(other);
        }

        /// <summary>
        /// Takes x, y and z from the first three values (as the viewer sends points).
        /// </summary>
        public Vector3d(double[] xyz)
            : this(xyz[0], xyz[1], xyz[2])
        {
        }

        /// <summary>
        /// The vector from <paramref name="from"/> to <paramref name="to"/>, that is to - from.
        /// </summary>
        public Vector3d(Vector3d from, Vector3d to)
        {
            X = to.X - from.X;
            Y = to.Y - from.Y;
            Z = to.Z - from.Z;
        }

        /// <summary>
        /// Parses the text written by ToString.
        /// </summary>
        public Vector3d(string text)
        {
            FromString(text);
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        /// <summary>
        /// A new zero vector on every call, so callers may change it freely.
        /// </summary>
        public static Vector3d Zero => new Vector3d();

        public static Vector3d Average(Vector3d a, Vector3d b)
        {
            return a.MidPoint(b);
        }

        public Vector3d Set(Vector3d other)
        {
            X = other.X;
            Y = other.Y;
            Z = other.Z;
            return this;
        }

        public Vector3d Set(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
            return this;
        }

        public Vector3d Add(Vector3d other)
        {
            return new Vector3d(X + other.X, Y + other.Y, Z + other.Z);
        }

        public Vector3d AddInPlace(Vector3d other)
        {
            X += other.X;
            Y += other.Y;
            Z += other.Z;
            return this;
        }

        public Vector3d Subtract(Vector3d other)
        {
            return new Vector3d(X - other.X, Y - other.Y, Z - other.Z);
        }

        public Vector3d SubtractInPlace(Vector3d other)
        {
            X -= other.X;
            Y -= other.Y;
            Z -= other.Z;
            return this;
        }

        public Vector3d Scale(double factor)
        {
            return new Vector3d(X * factor, Y * factor, Z * factor);
        }

        public Vector3d ScaleInPlace(double factor)
        {
            X *= factor;
            Y *= factor;
            Z *= factor;
            return this;
        }

        /// <summary>
        /// Returns this + direction * factor.
        /// </summary>
        public Vector3d ScaleAndAdd(Vector3d direction, double factor)
        {
            return new Vector3d(X + direction.X * factor, Y + direction.Y * factor, Z + direction.Z * factor);
        }

        /// <summary>
        /// Moves this point by direction * factor.
        /// </summary>
        public Vector3d ScaleAndAddInPlace(Vector3d direction, double factor)
        {
            X += direction.X * factor;
            Y += direction.Y * factor;
            Z += direction.Z * factor;
            return this;
        }

        public double Dot(Vector3d other)
        {
            return X * other.X + Y * other.Y + Z * other.Z;
        }

        public Vector3d Cross(Vector3d other)
        {
            return new Vector3d(
                Y * other.Z - Z * other.Y,
                Z * other.X - X * other.Z,
                X * other.Y - Y * other.X);
        }

        public double Length()
        {
            return System.Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public double DistanceBetween(Vector3d other)
        {
            return Subtract(other).Length();
        }

        public Vector3d MidPoint(Vector3d other)
        {
            return new Vector3d((X + other.X) / 2.0, (Y + other.Y) / 2.0, (Z + other.Z) / 2.0);
        }

        /// <summary>
        /// A unit vector in the same direction; a zero vector stays zero.
        /// </summary>
        public Vector3d Normalize()
        {
            return new Vector3d(this).NormalizeInPlace();
        }

        /// <summary>
        /// Rounds each coordinate in place to the number of decimal places.
        /// </summary>
        public Vector3d RoundOff(int decimals)
        {
            X = System.Math.Round(X, decimals);
            Y = System.Math.Round(Y, decimals);
            Z = System.Math.Round(Z, decimals);
            return this;
        }

        public Vector3d NormalizeInPlace()
        {
            double length = Length();
            if (length > 0)
            {
                X /= length;
                Y /= length;
                Z /= length;
            }

            return this;
        }

        /// <summary>
        /// Some unit vector perpendicular to this one: the cross product with the world axis this
        /// vector is least aligned with.
        /// </summary>
        public Vector3d AnyOrthogonalVector()
        {
            double ax = System.Math.Abs(X), ay = System.Math.Abs(Y), az = System.Math.Abs(Z);
            Vector3d axis = ax <= ay && ax <= az ? new Vector3d(1, 0, 0)
                : ay <= az ? new Vector3d(0, 1, 0)
                : new Vector3d(0, 0, 1);
            return Cross(axis).NormalizeInPlace();
        }

        /// <summary>
        /// Rotates this vector by <paramref name="angleDegrees"/> about <paramref name="axis"/>
        /// through the origin, counter-clockwise when looking down the axis (right-hand rule).
        /// </summary>
        public Vector3d RotateAboutAxisInPlace(double angleDegrees, Vector3d axis)
        {
            Vector3d k = axis.Normalize();
            double angle = angleDegrees * System.Math.PI / 180.0;
            double cos = System.Math.Cos(angle);
            double sin = System.Math.Sin(angle);
            // Rodrigues' rotation formula: v cos + (k x v) sin + k (k . v)(1 - cos).
            Vector3d cross = k.Cross(this);
            double dot = k.Dot(this);
            return Set(
                X * cos + cross.X * sin + k.X * dot * (1 - cos),
                Y * cos + cross.Y * sin + k.Y * dot * (1 - cos),
                Z * cos + cross.Z * sin + k.Z * dot * (1 - cos));
        }

        /// <summary>
        /// Reads "x y z" (spaces or commas between the numbers). Missing numbers leave their
        /// coordinate unchanged.
        /// </summary>
        public void FromString(string text)
        {
            double[] values = ParseDoubles(text);
            if (values.Length > 0) X = values[0];
            if (values.Length > 1) Y = values[1];
            if (values.Length > 2) Z = values[2];
        }

        public override string ToString()
        {
            return string.Join(" ", Format(X), Format(Y), Format(Z));
        }

        public bool Equals(Vector3d other)
        {
            return other != null && X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Vector3d);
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

        internal static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static double[] ParseDoubles(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new double[0];
            }

            string[] parts = text.Split(new[] { ' ', ',', ';', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                values[i] = double.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            return values;
        }

        /// <summary>The unit vector along Z.</summary>
        public static Vector3d UnitZ => new Vector3d(0, 0, 1);

        /// <summary>The part of this vector along the direction (zero for a zero direction).</summary>
        public Vector3d ProjectOnto(Vector3d direction)
        {
            double lengthSquared = direction.Dot(direction);
            return lengthSquared == 0 ? new Vector3d() : new Vector3d(direction).Scale(Dot(direction) / lengthSquared);
        }
    }
}
