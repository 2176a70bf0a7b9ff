using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a view occurrence: parent occurrence and view definition.
    /// </summary>
    [Serializable]
    public class ViewOccurrenceFingerprint : OccurrenceChildFingerprint
    {
        internal const string KindName = "viewocc";

        public ViewOccurrenceFingerprint(OccurrenceFingerprint parentOccurrenceFingerprint, ViewFingerprint viewFingerprint)
            : base("view", parentOccurrenceFingerprint, viewFingerprint)
        {
        }

        internal ViewOccurrenceFingerprint(FingerprintFields fields)
            : base(fields, "view")
        {
        }

        protected override string Kind => KindName;

        public ViewFingerprint ViewFingerprint => (ViewFingerprint)ChildFingerprint;

        /// <summary>
        /// The same child under another parent occurrence.
        /// </summary>
        public ViewOccurrenceFingerprint CloneWithNewParent(OccurrenceFingerprint newParentOccurrenceFingerprint)
        {
            return new ViewOccurrenceFingerprint(newParentOccurrenceFingerprint, ViewFingerprint);
        }
    }
}
