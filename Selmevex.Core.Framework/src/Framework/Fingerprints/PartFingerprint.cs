using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a part.
    /// </summary>
    [Serializable]
    public class PartFingerprint : ComponentFingerprint
    {
        internal const string KindName = "part";

        public PartFingerprint(int? entityId, string name, CadGeometricSignature signature, int actionId, int nameIndex, IEnumerable<SourceCadIdTrail> sourceCadIdTrails)
            : base(entityId, name, signature, actionId, nameIndex, sourceCadIdTrails)
        {
        }

        /// <summary>
        /// The fingerprint of a part that does not exist yet, such as the target of a copy.
        /// </summary>
        public PartFingerprint(string name, CadGeometricSignature signature, int actionId)
            : this(null, name, signature, actionId, 0, null)
        {
        }

        internal PartFingerprint(FingerprintFields fields)
            : base(fields)
        {
        }

        protected override string Kind => KindName;

        /// <summary>
        /// A copy that differs only in name; the trails are shared with this fingerprint.
        /// </summary>
        public PartFingerprint ShallowCopyWithNewName(string newName)
        {
            return new PartFingerprint(EntityId, newName, Signature, ActionId, NameIndex, SourceCadIdTrails);
        }
    }
}
