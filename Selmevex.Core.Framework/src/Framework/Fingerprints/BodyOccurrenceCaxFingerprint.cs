/*
 * Identifies a body within a part occurrence by the occurrence's fingerprint plus the body name,
 * stored as the "parent" and "name" fields that FromString reads back. Equality, hash and ordering
 * use the parent first, then the name; a null name counts as empty only in ordering and
 * GetTargetName.
 */
using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a body occurrence as kept in recipes: the parent part occurrence's
    /// fingerprint and the body's name.
    /// </summary>
    [Serializable]
    public class BodyOccurrenceCaxFingerprint : CoreFingerprint
    {
        internal const string KindName = "bodyocc";

        private readonly string bodyName;

        public BodyOccurrenceCaxFingerprint(OccurrenceFingerprint parentOccurrenceFingerprint, string bodyName)
        {
            ParentOccurrenceFingerprint = parentOccurrenceFingerprint;
            this.bodyName = bodyName;
        }

        /// <summary>
        /// Reads back what WriteFields writes; the parent field is cast to OccurrenceFingerprint,
        /// so any other kind there throws InvalidCastException.
        /// </summary>
        internal BodyOccurrenceCaxFingerprint(FingerprintFields fields)
            : this((OccurrenceFingerprint)fields.GetFingerprint("parent"), fields.GetString("name"))
        {
        }

        protected override string Kind => KindName;

        public OccurrenceFingerprint ParentOccurrenceFingerprint { get; }

        /// <summary>
        /// The body's name.
        /// </summary>
        public override string GetTargetName()
        {
            return bodyName ?? string.Empty;
        }

        public override ICoreFingerprint FixFingerprintEntityIds(ICadProduct product)
        {
            // Only the parent carries entity ids here; what its call returns is dropped and this
            // fingerprint keeps the same parent.
            ParentOccurrenceFingerprint?.FixFingerprintEntityIds(product);
            return this;
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("parent", ParentOccurrenceFingerprint);
            fields.Add("name", bodyName);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            BodyOccurrenceCaxFingerprint body = (BodyOccurrenceCaxFingerprint)other;
            return bodyName == body.bodyName && Equals(ParentOccurrenceFingerprint, body.ParentOccurrenceFingerprint);
        }

        protected override int GetSameKindHashCode()
        {
            // The 397 factor makes the hash depend on which value is parent and which is name;
            // nulls hash as 0.
            return (HashOf(ParentOccurrenceFingerprint) * 397) ^ HashOf(bodyName);
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            BodyOccurrenceCaxFingerprint body = (BodyOccurrenceCaxFingerprint)other;
            // The parent decides the order; names are compared ordinally, with null as empty, only
            // when parents tie.
            int result = CompareFingerprints(ParentOccurrenceFingerprint, body.ParentOccurrenceFingerprint, withTolerance);
            return result != 0 ? result : CompareNames(bodyName, body.bodyName);
        }
    }
}
