/*
 * Pairs a parent occurrence fingerprint with a supplemental geometry definition fingerprint. The
 * child is stored under the "geometry" key, and both constructors pass that same key so the text
 * form reads back.
 */
using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a supplemental geometry occurrence: parent occurrence and geometry definition.
    /// </summary>
    [Serializable]
    public class SupplementalGeometryOccurrenceFingerprint : OccurrenceChildFingerprint
    {
        internal const string KindName = "suppgeomocc";

        public SupplementalGeometryOccurrenceFingerprint(OccurrenceFingerprint parentOccurrenceFingerprint, SupplementalGeometryFingerprint geometryFingerprint)
            : base("geometry", parentOccurrenceFingerprint, geometryFingerprint)
        {
        }

        internal SupplementalGeometryOccurrenceFingerprint(FingerprintFields fields)
            : base(fields, "geometry")
        {
        }

        protected override string Kind => KindName;

        /// <summary>
        /// The fields constructor accepts any fingerprint stored under "geometry", so text holding
        /// another kind there makes this cast throw.
        /// </summary>
        public SupplementalGeometryFingerprint SupplementalGeometryFingerprint => (SupplementalGeometryFingerprint)ChildFingerprint;

        /// <summary>
        /// The same child under another parent occurrence.
        /// </summary>
        public SupplementalGeometryOccurrenceFingerprint CloneWithNewParent(OccurrenceFingerprint newParentOccurrenceFingerprint)
        {
            // Only the parent changes: the new fingerprint reuses this instance's geometry
            // definition object as its child.
            return new SupplementalGeometryOccurrenceFingerprint(newParentOccurrenceFingerprint, SupplementalGeometryFingerprint);
        }
    }
}
