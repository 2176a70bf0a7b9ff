using System;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of the document's workspace, of which there is exactly one.
    /// </summary>
    [Serializable]
    public class WorkspaceFingerprint : CoreFingerprint
    {
        internal const string KindName = "workspace";

        protected override string Kind => KindName;

        public override string GetTargetName()
        {
            return "Workspace";
        }

        internal override void WriteFields(FingerprintFields fields)
        {
        }
    }
}
