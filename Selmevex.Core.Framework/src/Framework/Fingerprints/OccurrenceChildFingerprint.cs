/*
 * Pairs the fingerprint of a parent component occurrence with the fingerprint of the definition a
 * child occurrence shows. Each subclass names the field the child is stored under, and both
 * constructors must get the same name for the text form to read back. Equality, hashing and
 * ordering all combine the parent first and then the child. The fix and fill-in operations pass
 * straight through to both parts and return this instance itself.
 */
using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// Base of the fingerprints of things shown under a component occurrence (GD&amp;T,
    /// supplemental geometry, overlay text boxes, views): the parent occurrence's fingerprint
    /// together with the fingerprint of the definition the child occurrence shows.
    /// </summary>
    [Serializable]
    public abstract class OccurrenceChildFingerprint : CoreFingerprint
    {
        /// <summary>
        /// All subclasses use this same key for the parent; only the child key varies.
        /// </summary>
        private const string ParentField = "parent";

        /// <summary>
        /// The key the child is written under; it must match the key the fields constructor reads.
        /// </summary>
        private readonly string childField;

        /// <param name="childField">The field name of the child in the text form.</param>
        protected OccurrenceChildFingerprint(string childField, OccurrenceFingerprint parentOccurrenceFingerprint, ICoreFingerprint childFingerprint)
        {
            this.childField = childField;
            ParentOccurrenceFingerprint = parentOccurrenceFingerprint;
            ChildFingerprint = childFingerprint;
        }

        /// <summary>
        /// The parent entry is cast to OccurrenceFingerprint, so a stored parent of any other
        /// fingerprint type makes the cast throw.
        /// </summary>
        internal OccurrenceChildFingerprint(FingerprintFields fields, string childField)
            : this(childField, (OccurrenceFingerprint)fields.GetFingerprint(ParentField), fields.GetFingerprint(childField))
        {
        }

        public OccurrenceFingerprint ParentOccurrenceFingerprint { get; }

        /// <summary>
        /// The fingerprint of the definition shown by the child occurrence.
        /// </summary>
        protected ICoreFingerprint ChildFingerprint { get; }

        /// <summary>
        /// Balloon status comes only from the child; with no child it is false.
        /// </summary>
        public override bool IsBalloon => ChildFingerprint != null && ChildFingerprint.IsBalloon;

        public override string GetTargetName()
        {
            // Falls back to an empty string when there is no child or the child gives null.
            return ChildFingerprint?.GetTargetName() ?? string.Empty;
        }

        public override ICoreFingerprint FixFingerprintEntityIds(ICadProduct product)
        {
            // The parent path is fixed before the child definition.
            ParentOccurrenceFingerprint?.FixFingerprintEntityIds(product);
            (ChildFingerprint as CoreFingerprint)?.FixFingerprintEntityIds(product);
            return this;
        }

        public override ICoreFingerprint AddMissingFingerprintInformation(ICadProduct product)
        {
            // Same order as fixing: parent first, then child.
            ParentOccurrenceFingerprint?.AddMissingFingerprintInformation(product);
            (ChildFingerprint as CoreFingerprint)?.AddMissingFingerprintInformation(product);
            return this;
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            // No kind-specific fields are written; a subclass adds only its child key.
            fields.Add(ParentField, ParentOccurrenceFingerprint);
            fields.Add(childField, ChildFingerprint);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            OccurrenceChildFingerprint child = (OccurrenceChildFingerprint)other;
            // Both parts must be equal, so the same definition under two different occurrences
            // gives unequal fingerprints.
            return Equals(ParentOccurrenceFingerprint, child.ParentOccurrenceFingerprint) && Equals(ChildFingerprint, child.ChildFingerprint);
        }

        protected override int GetSameKindHashCode()
        {
            // Parent and child hashes are mixed so that swapping them changes the result: a parent
            // hash of 2 and a child hash of 5 give 794 ^ 5 = 799.
            return (HashOf(ParentOccurrenceFingerprint) * 397) ^ HashOf(ChildFingerprint);
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            OccurrenceChildFingerprint child = (OccurrenceChildFingerprint)other;
            // The parent decides the order; the child only breaks ties, and withTolerance is
            // passed to both comparisons.
            int result = CompareFingerprints(ParentOccurrenceFingerprint, child.ParentOccurrenceFingerprint, withTolerance);
            return result != 0 ? result : CompareFingerprints(ChildFingerprint, child.ChildFingerprint, withTolerance);
        }
    }
}
