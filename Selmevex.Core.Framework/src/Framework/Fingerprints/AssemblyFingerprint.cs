using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of an assembly.
    /// </summary>
    [Serializable]
    public class AssemblyFingerprint : ComponentFingerprint
    {
        internal const string KindName = "assembly";

        public AssemblyFingerprint(int? entityId, string name, CadGeometricSignature signature, int actionId, int nameIndex, IEnumerable<SourceCadIdTrail> sourceCadIdTrails)
            : base(entityId, name, signature, actionId, nameIndex, sourceCadIdTrails)
        {
        }

        /// <summary>
        /// The fingerprint of an assembly that does not exist yet, such as a new assembly or the target of a copy.
        /// </summary>
        public AssemblyFingerprint(string name, CadGeometricSignature signature, int actionId)
            : this(null, name, signature, actionId, 0, null)
        {
        }

        internal AssemblyFingerprint(FingerprintFields fields)
            : base(fields)
        {
        }

        protected override string Kind => KindName;

        /// <summary>
        /// A copy that differs only in name; the trails are shared with this fingerprint.
        /// </summary>
        public AssemblyFingerprint ShallowCopyWithNewName(string newName)
        {
            return new AssemblyFingerprint(EntityId, newName, Signature, ActionId, NameIndex, SourceCadIdTrails);
        }
    }
}
