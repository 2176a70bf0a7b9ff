using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of the root occurrence: an occurrence fingerprint with an empty path. Its
    /// text form is <c>occurrence name="root"</c>.
    /// </summary>
    [Serializable]
    public class RootOccurrenceFingerprint : OccurrenceFingerprint
    {
        internal const string RootName = "root";

        public override bool IsRoot => true;

        public override string GetTargetName()
        {
            return RootName;
        }

        public override ICoreFingerprint FixFingerprintEntityIds(ICadProduct product)
        {
            return this;
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("name", RootName);
        }
    }
}
