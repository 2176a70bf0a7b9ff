using System;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Geometric summary of a part, assembly, face or annotation (amount, centroid and a point on
    /// it), or of an instance transform (two axes and the translation). Two signatures are equal
    /// when every value agrees within a small relative tolerance.
    /// </summary>
    [Serializable]
    public class CadGeometricSignature : ICadGeometricSignature
    {
        /// <summary>
        /// Relative tolerance used when signatures are compared.
        /// </summary>
        public const double Tolerance = 1e-6;

        private readonly Vector3d centroid = new Vector3d();
        private readonly Vector3d axis = new Vector3d();
        private readonly Vector3d pointOn = new Vector3d();

        /// <summary>
        /// An empty signature; the negative amount marks it as not computed yet.
        /// </summary>
        public CadGeometricSignature()
        {
            Amount = -1;
        }

        /// <summary>
        /// An empty signature of the given kind. A six-value signature starts as the identity
        /// transform.
        /// </summary>
        public CadGeometricSignature(ESignatureType signatureType)
            : this()
        {
            if (signatureType == ESignatureType.ESIX)
            {
                IsSixValue = true;
                Amount = 0;
                centroid.Set(new Vector3d(1, 0, 0));
                axis.Set(new Vector3d(0, 1, 0));
            }
        }

        public CadGeometricSignature(ICadGeometricSignature other)
            : this()
        {
            Set(other);
        }

        public CadGeometricSignature(double amount, Vector3d centroid, Vector3d pointOn)
        {
            Amount = amount;
            SetVector(this.centroid, centroid);
            SetVector(this.pointOn, pointOn);
        }

        /// <summary>
        /// A six-value signature from the first two rows of a transform and its translation.
        /// </summary>
        public CadGeometricSignature(Vector3d xAxis, Vector3d yAxis, Vector3d pointOn)
        {
            IsSixValue = true;
            SetVector(centroid, xAxis);
            SetVector(axis, yAxis);
            SetVector(this.pointOn, pointOn);
        }

        public bool IsSixValue { get; private set; }

        public double Amount { get; set; }

        public Vector3d Centroid => centroid;

        public Vector3d Axis => axis;

        public Vector3d PointOn => pointOn;

        /// <summary>
        /// Copies every value of the other signature; null leaves this one unchanged.
        /// </summary>
        public void Set(ICadGeometricSignature other)
        {
            if (other == null || ReferenceEquals(other, this))
            {
                return;
            }
            IsSixValue = other.IsSixValue;
            Amount = other.Amount;
            SetVector(centroid, other.Centroid);
            SetVector(axis, other.Axis);
            SetVector(pointOn, other.PointOn);
        }

        /// <summary>
        /// Reads the form written by ToString. Null or empty text leaves the signature unchanged.
        /// </summary>
        public void FromString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool isSix = parts[0] == ESignatureType.ESIX.ToString();
            double[] values = parts.Skip(isSix ? 1 : 0).Select(p => double.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            if (values.Length != (isSix ? 9 : 7))
            {
                throw new FormatException("Invalid geometric signature: " + text);
            }
            IsSixValue = isSix;
            if (isSix)
            {
                Amount = 0;
                SetVector(centroid, values, 0);
                SetVector(axis, values, 3);
                SetVector(pointOn, values, 6);
            }
            else
            {
                Amount = values[0];
                SetVector(centroid, values, 1);
                axis.Set(new Vector3d(0, 0, 0));
                SetVector(pointOn, values, 4);
            }
        }

        /// <summary>
        /// "amount cx cy cz px py pz", or "ESIX" and the nine axis and point values.
        /// </summary>
        public override string ToString()
        {
            double[] values = IsSixValue
                ? new[] { centroid.X, centroid.Y, centroid.Z, axis.X, axis.Y, axis.Z, pointOn.X, pointOn.Y, pointOn.Z }
                : new[] { Amount, centroid.X, centroid.Y, centroid.Z, pointOn.X, pointOn.Y, pointOn.Z };
            string text = string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            return IsSixValue ? ESignatureType.ESIX + " " + text : text;
        }

        public override bool Equals(object obj)
        {
            CadGeometricSignature other = obj as CadGeometricSignature;
            if (other == null || other.IsSixValue != IsSixValue)
            {
                return false;
            }
            double[] mine = Values();
            double[] theirs = other.Values();
            for (int i = 0; i < mine.Length; i++)
            {
                if (!AreClose(mine[i], theirs[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Equality is tolerant, so the hash can only depend on the kind of signature.
        /// </summary>
        public override int GetHashCode()
        {
            return IsSixValue ? 1 : 0;
        }

        /// <summary>
        /// Strict ordering by kind, then by each value in turn.
        /// </summary>
        public int CompareWith(CadGeometricSignature other)
        {
            if (other == null)
            {
                return 1;
            }
            int result = IsSixValue.CompareTo(other.IsSixValue);
            double[] mine = Values();
            double[] theirs = other.Values();
            for (int i = 0; result == 0 && i < mine.Length; i++)
            {
                result = mine[i].CompareTo(theirs[i]);
            }
            return result;
        }

        /// <summary>
        /// Ordering on the leading value only, zero when it agrees within tolerance. Signatures that
        /// are Equal always compare as zero here, and those that compare as zero lie next to each
        /// other in the strict order.
        /// </summary>
        public int CompareWithTolerance(CadGeometricSignature other)
        {
            if (other == null)
            {
                return 1;
            }
            int result = IsSixValue.CompareTo(other.IsSixValue);
            if (result != 0)
            {
                return result;
            }
            double mine = Values()[0];
            double theirs = other.Values()[0];
            return AreClose(mine, theirs) ? 0 : mine.CompareTo(theirs);
        }

        private double[] Values()
        {
            return IsSixValue
                ? new[] { centroid.X, centroid.Y, centroid.Z, axis.X, axis.Y, axis.Z, pointOn.X, pointOn.Y, pointOn.Z }
                : new[] { Amount, centroid.X, centroid.Y, centroid.Z, pointOn.X, pointOn.Y, pointOn.Z };
        }

        private static bool AreClose(double a, double b)
        {
            return System.Math.Abs(a - b) <= Tolerance * System.Math.Max(1.0, System.Math.Max(System.Math.Abs(a), System.Math.Abs(b)));
        }

        private static void SetVector(Vector3d target, Vector3d source)
        {
            target.Set(source ?? new Vector3d(0, 0, 0));
        }

        private static void SetVector(Vector3d target, double[] values, int start)
        {
            target.Set(new Vector3d(values[start], values[start + 1], values[start + 2]));
        }
    }
}
