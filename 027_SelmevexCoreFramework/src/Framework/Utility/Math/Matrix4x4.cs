using System;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A 4x4 transform for row vectors: a point p maps to p * M, so rows 1 to 3 are the images of
    /// the X, Y and Z axes and M41, M42, M43 hold the translation. A.Multiply(B) applies A first and
    /// then B. A new matrix is the identity. The text form is the 16 values row by row, separated by
    /// spaces and culture-neutral.
    /// </summary>
    [Serializable]
    public class Matrix4x4
    {
        public Matrix4x4()
        {
            SetIdentity();
        }

        public Matrix4x4(Matrix4x4 other)
        {
            Set(other);
        }

        /// <summary>
        /// Takes the 16 values row by row (as the viewer sends them).
        /// </summary>
        public Matrix4x4(double[] values)
        {
            SetValues(values);
        }

        /// <summary>
        /// Parses the text written by ToString.
        /// </summary>
        public Matrix4x4(string text)
        {
            SetIdentity();
            FromString(text);
        }

        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M14 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M24 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }
        public double M34 { get; set; }
        public double M41 { get; set; }
        public double M42 { get; set; }
        public double M43 { get; set; }
        public double M44 { get; set; }

        public void SetIdentity()
        {
            SetValues(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        }

        public bool IsIdentity()
        {
            double[] m = ToArray();
            for (int i = 0; i < 16; i++)
            {
                double expected = i % 5 == 0 ? 1.0 : 0.0;
                if (System.Math.Abs(m[i] - expected) > 1e-12)
                {
                    return false;
                }
            }

            return true;
        }

        public void Set(Matrix4x4 other)
        {
            SetValues(other.ToArray());
        }

        /// <summary>
        /// Returns this * other: the result applies this transform first, then other.
        /// </summary>
        public Matrix4x4 Multiply(Matrix4x4 other)
        {
            double[] a = ToArray();
            double[] b = other.ToArray();
            var r = new double[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[row * 4 + k] * b[k * 4 + col];
                    }

                    r[row * 4 + col] = sum;
                }
            }

            var result = new Matrix4x4();
            result.SetValues(r);
            return result;
        }

        /// <summary>
        /// The inverse by cofactor expansion. A singular matrix has no inverse and throws.
        /// </summary>
        public Matrix4x4 Inverse()
        {
            double[] m = ToArray();
            var inv = new double[16];

            inv[0] = m[5] * m[10] * m[15] - m[5] * m[11] * m[14] - m[9] * m[6] * m[15] + m[9] * m[7] * m[14] + m[13] * m[6] * m[11] - m[13] * m[7] * m[10];
            inv[4] = -m[4] * m[10] * m[15] + m[4] * m[11] * m[14] + m[8] * m[6] * m[15] - m[8] * m[7] * m[14] - m[12] * m[6] * m[11] + m[12] * m[7] * m[10];
            inv[8] = m[4] * m[9] * m[15] - m[4] * m[11] * m[13] - m[8] * m[5] * m[15] + m[8] * m[7] * m[13] + m[12] * m[5] * m[11] - m[12] * m[7] * m[9];
            inv[12] = -m[4] * m[9] * m[14] + m[4] * m[10] * m[13] + m[8] * m[5] * m[14] - m[8] * m[6] * m[13] - m[12] * m[5] * m[10] + m[12] * m[6] * m[9];
            inv[1] = -m[1] * m[10] * m[15] + m[1] * m[11] * m[14] + m[9] * m[2] * m[15] - m[9] * m[3] * m[14] - m[13] * m[2] * m[11] + m[13] * m[3] * m[10];
            inv[5] = m[0] * m[10] * m[15] - m[0] * m[11] * m[14] - m[8] * m[2] * m[15] + m[8] * m[3] * m[14] + m[12] * m[2] * m[11] - m[12] * m[3] * m[10];
            inv[9] = -m[0] * m[9] * m[15] + m[0] * m[11] * m[13] + m[8] * m[1] * m[15] - m[8] * m[3] * m[13] - m[12] * m[1] * m[11] + m[12] * m[3] * m[9];
            inv[13] = m[0] * m[9] * m[14] - m[0] * m[10] * m[13] - m[8] * m[1] * m[14] + m[8] * m[2] * m[13] + m[12] * m[1] * m[10] - m[12] * m[2] * m[9];
            inv[2] = m[1] * m[6] * m[15] - m[1] * m[7] * m[14] - m[5] * m[2] * m[15] + m[5] * m[3] * m[14] + m[13] * m[2] * m[7] - m[13] * m[3] * m[6];
            inv[6] = -m[0] * m[6] * m[15] + m[0] * m[7] * m[14] + m[4] * m[2] * m[15] - m[4] * m[3] * m[14] - m[12] * m[2] * m[7] + m[12] * m[3] * m[6];
            inv[10] = m[0] * m[5] * m[15] - m[0] * m[7] * m[13] - m[4] * m[1] * m[15] + m[4] * m[3] * m[13] + m[12] * m[1] * m[7] - m[12] * m[3] * m[5];
            inv[14] = -m[0] * m[5] * m[14] + m[0] * m[6] * m[13] + m[4] * m[1] * m[14] - m[4] * m[2] * m[13] - m[12] * m[1] * m[6] + m[12] * m[2] * m[5];
            inv[3] = -m[1] * m[6] * m[11] + m[1] * m[7] * m[10] + m[5] * m[2] * m[11] - m[5] * m[3] * m[10] - m[9] * m[2] * m[7] + m[9] * m[3] * m[6];
            inv[7] = m[0] * m[6] * m[11] - m[0] * m[7] * m[10] - m[4] * m[2] * m[11] + m[4] * m[3] * m[10] + m[8] * m[2] * m[7] - m[8] * m[3] * m[6];
            inv[11] = -m[0] * m[5] * m[11] + m[0] * m[7] * m[9] + m[4] * m[1] * m[11] - m[4] * m[3] * m[9] - m[8] * m[1] * m[7] + m[8] * m[3] * m[5];
            inv[15] = m[0] * m[5] * m[10] - m[0] * m[6] * m[9] - m[4] * m[1] * m[10] + m[4] * m[2] * m[9] + m[8] * m[1] * m[6] - m[8] * m[2] * m[5];

            double det = m[0] * inv[0] + m[1] * inv[4] + m[2] * inv[8] + m[3] * inv[12];
            if (det == 0 || double.IsNaN(det))
            {
                throw new InvalidOperationException("The matrix is singular and has no inverse.");
            }

            for (int i = 0; i < 16; i++)
            {
                inv[i] /= det;
            }

            var result = new Matrix4x4();
            result.SetValues(inv);
            return result;
        }

        public Vector3d GetTranslate()
        {
            return new Vector3d(M41, M42, M43);
        }

        public void SetTranslate(Vector3d translation)
        {
            SetTranslate(translation.X, translation.Y, translation.Z);
        }

        public void SetTranslate(double x, double y, double z)
        {
            M41 = x;
            M42 = y;
            M43 = z;
        }

        /// <summary>
        /// Sets a right-handed rotation: X maps to <paramref name="xAxis"/>, Y to
        /// <paramref name="yAxis"/> and Z to their cross product. The axes are used as given, so
        /// they should be unit length and perpendicular. The translation is kept.
        /// </summary>
        public void SetRotations(Vector3d xAxis, Vector3d yAxis)
        {
            SetAxes(xAxis, yAxis, xAxis.Cross(yAxis));
        }

        /// <summary>
        /// The axes the rotation maps X, Y and Z to (the first three rows), as SetRotations sets them.
        /// </summary>
        public Vector3d GetXRotation()
        {
            return new Vector3d(M11, M12, M13);
        }

        public Vector3d GetYRotation()
        {
            return new Vector3d(M21, M22, M23);
        }

        public Vector3d GetZRotation()
        {
            return new Vector3d(M31, M32, M33);
        }

        /// <summary>
        /// Like SetRotations, but left-handed: Z maps to the negated cross product of the two axes.
        /// </summary>
        public void SetLHRotations(Vector3d xAxis, Vector3d yAxis)
        {
            SetAxes(xAxis, yAxis, yAxis.Cross(xAxis));
        }

        /// <summary>
        /// Removes scaling and shearing: the X axis is made unit length, the Y axis perpendicular
        /// to it and unit length, and the Z axis their cross product, turned to the side the old Z
        /// axis was on so that a mirror stays a mirror. The translation is kept; the last column
        /// becomes 0, 0, 0, 1.
        /// </summary>
        public void MakeRigidTransform()
        {
            Vector3d xAxis = new Vector3d(M11, M12, M13).Normalize();
            Vector3d oldY = new Vector3d(M21, M22, M23);
            Vector3d oldZ = new Vector3d(M31, M32, M33);
            Vector3d yAxis = oldY.Subtract(xAxis.Scale(oldY.Dot(xAxis))).Normalize();
            Vector3d zAxis = xAxis.Cross(yAxis);
            if (zAxis.Dot(oldZ) < 0.0)
            {
                zAxis = zAxis.Scale(-1.0);
            }

            SetAxes(xAxis, yAxis, zAxis);
            M14 = 0.0;
            M24 = 0.0;
            M34 = 0.0;
            M44 = 1.0;
        }

        /// <summary>
        /// Maps a point, including the translation. A projective matrix is divided through by w.
        /// </summary>
        public Vector3d TransformPosition(Vector3d p)
        {
            double x = p.X * M11 + p.Y * M21 + p.Z * M31 + M41;
            double y = p.X * M12 + p.Y * M22 + p.Z * M32 + M42;
            double z = p.X * M13 + p.Y * M23 + p.Z * M33 + M43;
            double w = p.X * M14 + p.Y * M24 + p.Z * M34 + M44;
            if (w != 1.0 && w != 0.0)
            {
                x /= w;
                y /= w;
                z /= w;
            }

            return new Vector3d(x, y, z);
        }

        /// <summary>
        /// Maps the point (x, y, z) as <see cref="TransformPosition(Vector3d)"/> does, into the
        /// three out values.
        /// </summary>
        public void TransformPosition(double x, double y, double z, ref double tx, ref double ty, ref double tz)
        {
            Vector3d mapped = TransformPosition(new Vector3d(x, y, z));
            tx = mapped.X;
            ty = mapped.Y;
            tz = mapped.Z;
        }

        /// <summary>
        /// Maps a direction through the upper 3x3 part only, without translation. The result is not
        /// renormalised.
        /// </summary>
        public Vector3d TransformNormal(Vector3d n)
        {
            return new Vector3d(
                n.X * M11 + n.Y * M21 + n.Z * M31,
                n.X * M12 + n.Y * M22 + n.Z * M32,
                n.X * M13 + n.Y * M23 + n.Z * M33);
        }

        /// <summary>
        /// Reads the 16 values written by ToString. Twelve values are read as an affine matrix
        /// (four rows of three). An empty text, or "I", gives the identity.
        /// </summary>
        public void FromString(string text)
        {
            if (text != null && text.Trim() == "I")
            {
                SetIdentity();
                return;
            }
            double[] values = Vector3d.ParseDoubles(text);
            if (values.Length == 0)
            {
                SetIdentity();
            }
            else if (values.Length == 16)
            {
                SetValues(values);
            }
            else if (values.Length == 12)
            {
                SetValues(new[]
                {
                    values[0], values[1], values[2], 0,
                    values[3], values[4], values[5], 0,
                    values[6], values[7], values[8], 0,
                    values[9], values[10], values[11], 1
                });
            }
            else
            {
                throw new FormatException("A matrix needs 16 numbers, got " + values.Length + ": '" + text + "'");
            }
        }

        public override string ToString()
        {
            double[] values = ToArray();
            var parts = new string[16];
            for (int i = 0; i < 16; i++)
            {
                parts[i] = Vector3d.Format(values[i]);
            }

            return string.Join(" ", parts);
        }

        public bool Equals(Matrix4x4 other)
        {
            if (other == null)
            {
                return false;
            }

            double[] a = ToArray();
            double[] b = other.ToArray();
            for (int i = 0; i < 16; i++)
            {
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Matrix4x4);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                foreach (double value in ToArray())
                {
                    hash = hash * 31 + value.GetHashCode();
                }

                return hash;
            }
        }

        private void SetAxes(Vector3d x, Vector3d y, Vector3d z)
        {
            M11 = x.X; M12 = x.Y; M13 = x.Z; M14 = 0;
            M21 = y.X; M22 = y.Y; M23 = y.Z; M24 = 0;
            M31 = z.X; M32 = z.Y; M33 = z.Z; M34 = 0;
        }

        private double[] ToArray()
        {
            return new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        }

        private void SetValues(double[] v)
        {
            M11 = v[0]; M12 = v[1]; M13 = v[2]; M14 = v[3];
            M21 = v[4]; M22 = v[5]; M23 = v[6]; M24 = v[7];
            M31 = v[8]; M32 = v[9]; M33 = v[10]; M34 = v[11];
            M41 = v[12]; M42 = v[13]; M43 = v[14]; M44 = v[15];
        }
    }
}
