/*
 * A face fingerprint that differs from FaceFingerprint only by its kind text "vizface". Both ways
 * of building it, from a face and its owning part or from stored fields, go straight to the base.
 */
using System;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a face of a part's visualization mesh.
    /// </summary>
    [Serializable]
    public class VizFaceFingerprint : FaceFingerprint
    {
        internal const string KindName = "vizface";

        public VizFaceFingerprint(ICadFace face, ICadPart ownerPart)
            : base(face, ownerPart)
        {
        }

        internal VizFaceFingerprint(FingerprintFields fields)
            : base(fields)
        {
        }

        protected override string Kind => KindName;
    }
}
