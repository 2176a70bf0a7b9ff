using System;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a face of a part's boundary representation. The id of the owning brep
    /// data tells apart faces of different breps of the same part.
    /// </summary>
    [Serializable]
    public class BrepFaceFingerprint : FaceFingerprint
    {
        internal const string KindName = "brepface";

        public BrepFaceFingerprint(ICadFace face, ICadPart ownerPart, int brepId)
            : base(face, ownerPart)
        {
            BrepId = brepId;
        }

        internal BrepFaceFingerprint(FingerprintFields fields)
            : base(fields)
        {
            BrepId = fields.GetInt("brep", -1);
        }

        protected override string Kind => KindName;

        public int BrepId { get; }

        internal override void WriteFields(FingerprintFields fields)
        {
            base.WriteFields(fields);
            fields.Add("brep", BrepId);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            return BrepId == ((BrepFaceFingerprint)other).BrepId && base.EqualsSameKind(other);
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            int result = BrepId.CompareTo(((BrepFaceFingerprint)other).BrepId);
            return result != 0 ? result : base.CompareSameKind(other, withTolerance);
        }
    }
}
