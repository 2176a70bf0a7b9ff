using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// Base of all fingerprints. A fingerprint has a text form, a kind word and name="value"
    /// fields, which FromString turns back into the same kind of fingerprint. Fingerprints of
    /// different kinds order by kind first; each kind adds its own fields to equality and
    /// ordering.
    /// </summary>
    [Serializable]
    public abstract class CoreFingerprint : ICoreFingerprint
    {
        /// <summary>
        /// The kind word that starts the text form.
        /// </summary>
        protected abstract string Kind { get; }

        public virtual bool IsRoot => false;

        public virtual bool IsBalloon => false;

        /// <summary>
        /// Parses the text form of a fingerprint. Nested fingerprints are resolved through the
        /// catalog, which may be null when the text holds them inline.
        /// </summary>
        public static ICoreFingerprint FromString(string text, IFingerprintCatalog catalog)
        {
            FingerprintFields fields = FingerprintFields.Parse(text, catalog);
            switch (fields.Kind)
            {
                case EmptyFingerprint.KindName:
                    return new EmptyFingerprint();
                case WorkspaceFingerprint.KindName:
                    return new WorkspaceFingerprint();
                case PartFingerprint.KindName:
                    return new PartFingerprint(fields);
                case AssemblyFingerprint.KindName:
                    return fields.GetBool("root") ? new RootAssemblyFingerprint() : new AssemblyFingerprint(fields);
                case InstanceFingerprint.KindName:
                    return new InstanceFingerprint(fields);
                case OccurrenceFingerprint.KindName:
                    return fields.GetString("name") == RootOccurrenceFingerprint.RootName ? new RootOccurrenceFingerprint() : new OccurrenceFingerprint(fields);
                case GdtFingerprint.KindName:
                    return new GdtFingerprint(fields);
                case SupplementalGeometryFingerprint.KindName:
                    return new SupplementalGeometryFingerprint(fields);
                case OverlayTextBoxFingerprint.KindName:
                    return new OverlayTextBoxFingerprint(fields);
                case GdtOccurrenceFingerprint.KindName:
                    return new GdtOccurrenceFingerprint(fields);
                case SupplementalGeometryOccurrenceFingerprint.KindName:
                    return new SupplementalGeometryOccurrenceFingerprint(fields);
                case OverlayTextBoxOccurrenceFingerprint.KindName:
                    return new OverlayTextBoxOccurrenceFingerprint(fields);
                case ViewOccurrenceFingerprint.KindName:
                    return new ViewOccurrenceFingerprint(fields);
                case BodyOccurrenceCaxFingerprint.KindName:
                    return new BodyOccurrenceCaxFingerprint(fields);
                case ViewFingerprint.KindName:
                    return new ViewFingerprint(fields);
                case DocumentFingerprint.KindName:
                    return new DocumentFingerprint(fields);
                case DocumentPageFingerprint.KindName:
                    return new DocumentPageFingerprint(fields);
                case EntityIdFingerprint.KindName:
                    return new EntityIdFingerprint(fields);
                case BrepFaceFingerprint.KindName:
                    return new BrepFaceFingerprint(fields);
                case VizFaceFingerprint.KindName:
                    return new VizFaceFingerprint(fields);
                case TemporaryGdtFingerprint.KindName:
                    return new TemporaryGdtFingerprint(fields);
                case TemporarySupplementalGeometryFingerprint.KindName:
                    return new TemporarySupplementalGeometryFingerprint(fields);
                case TemporaryOccurrencesFingerprint.KindName:
                    return new TemporaryOccurrencesFingerprint(fields);
                default:
                    throw new FormatException("Unknown fingerprint kind '" + fields.Kind + "' in: " + text);
            }
        }

        /// <summary>
        /// Brings the entity ids held by this fingerprint in line with the product and returns the
        /// fingerprint to use from now on (this one, changed in place).
        /// </summary>
        public virtual ICoreFingerprint FixFingerprintEntityIds(ICadProduct product)
        {
            return this;
        }

        /// <summary>
        /// Fills in fields that are missing but can be taken from the entity the fingerprint
        /// resolves to, and returns the fingerprint to use from now on.
        /// </summary>
        public virtual ICoreFingerprint AddMissingFingerprintInformation(ICadProduct product)
        {
            return this;
        }

        public virtual string GetTargetName()
        {
            return string.Empty;
        }

        public int CompareWith(ICoreFingerprint other)
        {
            return Compare(other, false);
        }

        public int CompareWithTolerance(ICoreFingerprint other)
        {
            return Compare(other, true);
        }

        public bool FullEquals(ICoreFingerprint other)
        {
            return other != null && other.GetType() == GetType() && ToString() == other.ToString();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            CoreFingerprint other = obj as CoreFingerprint;
            return other != null && other.GetType() == GetType() && EqualsSameKind(other);
        }

        public override int GetHashCode()
        {
            return GetType().Name.GetHashCode() ^ GetSameKindHashCode();
        }

        /// <summary>
        /// The text form with nested fingerprints written inline.
        /// </summary>
        public override string ToString()
        {
            return ToString(null);
        }

        public string ToString(IFingerprintCatalog catalog)
        {
            FingerprintFields fields = new FingerprintFields(Kind, catalog);
            WriteFields(fields);
            return fields.ToString();
        }

        /// <summary>
        /// Adds this fingerprint's fields to its text form.
        /// </summary>
        internal abstract void WriteFields(FingerprintFields fields);

        /// <summary>
        /// Equality of two fingerprints of the same type. Kinds without fields are always equal.
        /// </summary>
        protected virtual bool EqualsSameKind(CoreFingerprint other)
        {
            return true;
        }

        protected virtual int GetSameKindHashCode()
        {
            return 0;
        }

        /// <summary>
        /// Ordering of two fingerprints of the same type. With tolerance, fingerprints that are
        /// Equal must compare as zero.
        /// </summary>
        protected virtual int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            return 0;
        }

        private int Compare(ICoreFingerprint other, bool withTolerance)
        {
            if (other == null)
            {
                return 1;
            }
            if (other.GetType() != GetType())
            {
                return string.CompareOrdinal(GetType().FullName, other.GetType().FullName);
            }
            return CompareSameKind((CoreFingerprint)other, withTolerance);
        }

        #region Helpers for the kinds

        protected static int CompareNames(string a, string b)
        {
            return string.CompareOrdinal(a ?? string.Empty, b ?? string.Empty);
        }

        protected static int CompareSignatures(CadGeometricSignature a, CadGeometricSignature b, bool withTolerance)
        {
            if (a == null || b == null)
            {
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            }
            return withTolerance ? a.CompareWithTolerance(b) : a.CompareWith(b);
        }

        protected static int CompareFingerprints(ICoreFingerprint a, ICoreFingerprint b, bool withTolerance)
        {
            if (a == null || b == null)
            {
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            }
            return withTolerance ? a.CompareWithTolerance(b) : a.CompareWith(b);
        }

        protected static int HashOf(object value)
        {
            return value == null ? 0 : value.GetHashCode();
        }

        #endregion
    }
}
