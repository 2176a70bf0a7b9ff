using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a GD&amp;T annotation definition.
    /// </summary>
    [Serializable]
    public class GdtFingerprint : DisplayableChildFingerprint
    {
        internal const string KindName = "gdt";

        public GdtFingerprint(int? entityId, string sourceCadId, GdtType gdtType, string name, CadGeometricSignature signature,
            ICoreFingerprint componentFingerprint, int signatureIndex)
            : base(entityId, sourceCadId, name, signature, componentFingerprint, signatureIndex)
        {
            GdtType = gdtType;
        }

        internal GdtFingerprint(FingerprintFields fields)
            : base(fields)
        {
            GdtType = (GdtType)Enum.Parse(typeof(GdtType), fields.GetString("type"));
        }

        protected override string Kind => KindName;

        public GdtType GdtType { get; }

        public override bool IsBalloon => GdtType == GdtType.GDT_BALLOON || GdtType == GdtType.GDT_AUXILIARY_BALLOON;

        /// <summary>
        /// True for 3D annotations added through the annotation programming interface, which have
        /// no counterpart in the source CAD file.
        /// </summary>
        public bool IsSdkAnnotation => GdtType == GdtType.GDT_3D;

        protected override string TypeText => GdtType.ToString();

        /// <summary>
        /// True when the temporary fingerprint made during import refers to this annotation: same
        /// type, and the same source CAD id when both have one, otherwise the same signature. The
        /// name is left to the caller.
        /// </summary>
        public bool MatchesTemporaryFingerprint(TemporaryGdtFingerprint temporaryFingerprint)
        {
            if (temporaryFingerprint == null || !Equals(GdtType, temporaryFingerprint.GdtType))
            {
                return false;
            }
            if (SourceCadId != null && temporaryFingerprint.GdtId != null)
            {
                return SourceCadId == temporaryFingerprint.GdtId;
            }
            return Signature.Equals(temporaryFingerprint.Signature);
        }
    }
}
