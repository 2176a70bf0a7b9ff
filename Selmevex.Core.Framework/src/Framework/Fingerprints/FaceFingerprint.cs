using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// Base of face fingerprints: the owning part's fingerprint, the face id within the part and
    /// the face's geometric signature. Within a part a face is recognised by its signature.
    /// </summary>
    [Serializable]
    public abstract class FaceFingerprint : CoreFingerprint
    {
        protected FaceFingerprint(ICadFace face, ICadPart ownerPart)
        {
            PartFingerprint = ownerPart?.Fingerprint;
            FacePid = face.FacePid;
            Signature = new CadGeometricSignature(face.GeometricSignature);
        }

        internal FaceFingerprint(FingerprintFields fields)
        {
            PartFingerprint = fields.GetFingerprint("part");
            FacePid = fields.GetInt("pid", -1);
            Signature = fields.GetSignature("sig");
        }

        /// <summary>
        /// The fingerprint of the part that owns the face.
        /// </summary>
        public ICoreFingerprint PartFingerprint { get; }

        public int FacePid { get; }

        public CadGeometricSignature Signature { get; }

        public override string GetTargetName()
        {
            return (PartFingerprint?.GetTargetName() ?? string.Empty) + ":" + FacePid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public override ICoreFingerprint FixFingerprintEntityIds(ICadProduct product)
        {
            (PartFingerprint as CoreFingerprint)?.FixFingerprintEntityIds(product);
            return this;
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("part", PartFingerprint);
            fields.Add("pid", FacePid);
            fields.Add("sig", Signature);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            return Signature.Equals(((FaceFingerprint)other).Signature);
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            return CompareSignatures(Signature, ((FaceFingerprint)other).Signature, withTolerance);
        }
    }
}
