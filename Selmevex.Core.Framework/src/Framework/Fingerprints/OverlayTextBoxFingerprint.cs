/*
 * Fingerprint of an overlay text box definition that adds nothing to its displayable-child base
 * but its kind. Unlike GD&T fingerprints, it has no separate type value.
 */
using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of an overlay text box definition.
    /// </summary>
    [Serializable]
    public class OverlayTextBoxFingerprint : DisplayableChildFingerprint
    {
        internal const string KindName = "textbox";

        public OverlayTextBoxFingerprint(int? entityId, string sourceId, string name, CadGeometricSignature signature,
            ICoreFingerprint componentFingerprint, int signatureIndex)
            : base(entityId, sourceId, name, signature, componentFingerprint, signatureIndex)
        {
        }

        internal OverlayTextBoxFingerprint(FingerprintFields fields)
            : base(fields)
        {
        }

        protected override string Kind => KindName;

        /// <summary>
        /// Every text box writes the fixed kind name as its type text, so the type field never
        /// tells two text boxes apart.
        /// </summary>
        protected override string TypeText => KindName;
    }
}
