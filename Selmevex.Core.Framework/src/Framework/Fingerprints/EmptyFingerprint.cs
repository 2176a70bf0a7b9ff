using System;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// A placeholder fingerprint that refers to no entity.
    /// </summary>
    [Serializable]
    public class EmptyFingerprint : CoreFingerprint
    {
        internal const string KindName = "empty";

        protected override string Kind => KindName;

        internal override void WriteFields(FingerprintFields fields)
        {
        }
    }
}
