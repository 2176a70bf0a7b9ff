using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a part or an assembly. Besides the common fields it keeps the trails of
    /// source CAD ids through which the component was reached in the original file.
    /// </summary>
    [Serializable]
    public abstract class ComponentFingerprint : DagEntityFingerprint
    {
        protected ComponentFingerprint(int? entityId, string name, CadGeometricSignature signature, int actionId, int nameIndex, IEnumerable<SourceCadIdTrail> sourceCadIdTrails)
            : base(entityId, name, nameIndex, signature, actionId)
        {
            SourceCadIdTrails = sourceCadIdTrails != null ? new List<SourceCadIdTrail>(sourceCadIdTrails) : null;
        }

        internal ComponentFingerprint(FingerprintFields fields)
            : base(fields)
        {
            SourceCadIdTrails = fields.GetTrails("trails");
        }

        /// <summary>
        /// Source CAD id trails of the component, or null when the source had none.
        /// </summary>
        public IList<SourceCadIdTrail> SourceCadIdTrails { get; protected set; }

        internal override void WriteFields(FingerprintFields fields)
        {
            base.WriteFields(fields);
            fields.Add("trails", SourceCadIdTrails);
        }
    }
}
