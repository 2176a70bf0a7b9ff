using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of the root assembly. It carries no name, id or signature: every
    /// document's root matches it.
    /// </summary>
    [Serializable]
    public class RootAssemblyFingerprint : AssemblyFingerprint
    {
        internal const string RootName = "root";

        public RootAssemblyFingerprint()
            : base(null, null, null, -1, 0, null)
        {
        }

        public override bool IsRoot => true;

        public override string GetTargetName()
        {
            return RootName;
        }

        public override ICoreFingerprint FixFingerprintEntityIds(Documents.ICadProduct product)
        {
            return this;
        }

        public override void FixEntityId(Documents.ICadProduct cadProduct)
        {
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("root", true);
        }
    }
}
