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

        /// <summary>
        /// The rigid transform t of the way from a to b: the translation moves straight and the
        /// rotation turns along the shortest arc (quaternion slerp).
        /// </summary>
        public static Matrix4x4 LerpMatrix(Matrix4x4 a, Matrix4x4 b, double t)
        {
            double[] qa = ToQuaternion(a);
            double[] qb = ToQuaternion(b);
            double dot = qa[0] * qb[0] + qa[1] * qb[1] + qa[2] * qb[2] + qa[3] * qb[3];
            if (dot < 0)
            {
                dot = -dot;
                for (int i = 0; i < 4; i++)
                {
                    qb[i] = -qb[i];
                }
            }

            double wa, wb;
            if (dot > 0.9995)
            {
                wa = 1 - t;
                wb = t;
            }
            else
            {
                double angle = System.Math.Acos(dot);
                double sin = System.Math.Sin(angle);
                wa = System.Math.Sin((1 - t) * angle) / sin;
                wb = System.Math.Sin(t * angle) / sin;
            }

            var q = new double[4];
            double norm = 0;
            for (int i = 0; i < 4; i++)
            {
                q[i] = wa * qa[i] + wb * qb[i];
                norm += q[i] * q[i];
            }

            norm = System.Math.Sqrt(norm);
            double x = q[0] / norm, y = q[1] / norm, z = q[2] / norm, w = q[3] / norm;
            return new Matrix4x4(new[]
            {
                1 - 2 * (y * y + z * z), 2 * (x * y + z * w), 2 * (x * z - y * w), 0,
                2 * (x * y - z * w), 1 - 2 * (x * x + z * z), 2 * (y * z + x * w), 0,
                2 * (x * z + y * w), 2 * (y * z - x * w), 1 - 2 * (x * x + y * y), 0,
                a.M41 + (b.M41 - a.M41) * t, a.M42 + (b.M42 - a.M42) * t, a.M43 + (b.M43 - a.M43) * t, 1
            });
        }

        /// <summary>The rotation of a row-vector transform as a unit quaternion (x, y, z, w).</summary>
        private static double[] ToQuaternion(Matrix4x4 m)
        {
            // Column-vector rotation R is the transpose of the upper 3x3 block.
            double r00 = m.M11, r01 = m.M21, r02 = m.M31;
            double r10 = m.M12, r11 = m.M22, r12 = m.M32;
            double r20 = m.M13, r21 = m.M23, r22 = m.M33;
            double trace = r00 + r11 + r22;
            double x, y, z, w;
            if (trace > 0)
            {
                double s = System.Math.Sqrt(trace + 1.0) * 2;
                w = 0.25 * s;
                x = (r21 - r12) / s;
                y = (r02 - r20) / s;
                z = (r10 - r01) / s;
            }
            else if (r00 > r11 && r00 > r22)
            {
                double s = System.Math.Sqrt(1.0 + r00 - r11 - r22) * 2;
                w = (r21 - r12) / s;
                x = 0.25 * s;
                y = (r01 + r10) / s;
                z = (r02 + r20) / s;
            }
            else if (r11 > r22)
            {
                double s = System.Math.Sqrt(1.0 + r11 - r00 - r22) * 2;
                w = (r02 - r20) / s;
                x = (r01 + r10) / s;
                y = 0.25 * s;
                z = (r12 + r21) / s;
            }
            else
            {
                double s = System.Math.Sqrt(1.0 + r22 - r00 - r11) * 2;
                w = (r10 - r01) / s;
                x = (r02 + r20) / s;
                y = (r12 + r21) / s;
                z = 0.25 * s;
            }

            return new[] { x, y, z, w };
        }
    }
}
