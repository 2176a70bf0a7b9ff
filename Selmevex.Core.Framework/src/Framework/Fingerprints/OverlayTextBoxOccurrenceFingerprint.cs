using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of an overlay text box occurrence: parent occurrence and text box definition.
    /// </summary>
    [Serializable]
    public class OverlayTextBoxOccurrenceFingerprint : OccurrenceChildFingerprint
    {
        internal const string KindName = "textboxocc";

        public OverlayTextBoxOccurrenceFingerprint(OccurrenceFingerprint parentOccurrenceFingerprint, OverlayTextBoxFingerprint textBoxFingerprint)
            : base("textBox", parentOccurrenceFingerprint, textBoxFingerprint)
        {
        }

        internal OverlayTextBoxOccurrenceFingerprint(FingerprintFields fields)
            : base(fields, "textBox")
        {
        }

        protected override string Kind => KindName;

        public OverlayTextBoxFingerprint OverlayTextBoxFingerprint => (OverlayTextBoxFingerprint)ChildFingerprint;

        /// <summary>
        /// The same child under another parent occurrence.
        /// </summary>
        public OverlayTextBoxOccurrenceFingerprint CloneWithNewParent(OccurrenceFingerprint newParentOccurrenceFingerprint)
        {
            return new OverlayTextBoxOccurrenceFingerprint(newParentOccurrenceFingerprint, OverlayTextBoxFingerprint);
        }
    }
}
