using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a GD&amp;T occurrence: parent occurrence and GD&amp;T definition.
    /// </summary>
    [Serializable]
    public class GdtOccurrenceFingerprint : OccurrenceChildFingerprint
    {
        internal const string KindName = "gdtocc";

        public GdtOccurrenceFingerprint(OccurrenceFingerprint parentOccurrenceFingerprint, GdtFingerprint gdtFingerprint)
            : base("gdt", parentOccurrenceFingerprint, gdtFingerprint)
        {
        }

        internal GdtOccurrenceFingerprint(FingerprintFields fields)
            : base(fields, "gdt")
        {
        }

        protected override string Kind => KindName;

        public GdtFingerprint GdtFingerprint => (GdtFingerprint)ChildFingerprint;

        /// <summary>
        /// The same child under another parent occurrence.
        /// </summary>
        public GdtOccurrenceFingerprint CloneWithNewParent(OccurrenceFingerprint newParentOccurrenceFingerprint)
        {
            return new GdtOccurrenceFingerprint(newParentOccurrenceFingerprint, GdtFingerprint);
        }
    }
}
