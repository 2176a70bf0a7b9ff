using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of an instance: the common fields (the signature describes the
    /// instance transform), the fingerprint of the component it references, and where known the
    /// instance's source CAD id and the trails of the assemblies that own it.
    /// </summary>
    [Serializable]
    public class InstanceFingerprint : DagEntityFingerprint
    {
        internal const string KindName = "instance";

        public InstanceFingerprint(int? entityId, string name, int nameIndex, CadGeometricSignature signature, int actionId,
            uint? sourceCadId, IEnumerable<SourceCadIdTrail> ownerAssemblyTrails, IDagEntityFingerprint componentFingerprint)
            : base(entityId, name, nameIndex, signature, actionId)
        {
            SourceCadId = sourceCadId;
            OwnerAssemblyTrails = ownerAssemblyTrails != null ? new List<SourceCadIdTrail>(ownerAssemblyTrails) : null;
            ComponentFingerprint = componentFingerprint;
        }

        /// <summary>
        /// The fingerprint of an instance that does not exist yet.
        /// </summary>
        public InstanceFingerprint(IDagEntityFingerprint componentFingerprint, string name, CadGeometricSignature signature, int actionId)
            : this(null, name, 0, signature, actionId, null, null, componentFingerprint)
        {
        }

        internal InstanceFingerprint(FingerprintFields fields)
            : base(fields)
        {
            SourceCadId = fields.GetNullableUInt("scid");
            OwnerAssemblyTrails = fields.GetTrails("trails");
            ComponentFingerprint = fields.GetFingerprint("component") as IDagEntityFingerprint;
        }

        protected override string Kind => KindName;

        /// <summary>
        /// The fingerprint of the part or assembly the instance references.
        /// </summary>
        public IDagEntityFingerprint ComponentFingerprint { get; }

        public uint? SourceCadId { get; }

        /// <summary>
        /// Trails of the assemblies that own the instance, or null when unknown.
        /// </summary>
        public IEnumerable<SourceCadIdTrail> OwnerAssemblyTrails { get; }

        /// <summary>
        /// The referenced component is fixed first, since the instance lookup may go through it.
        /// </summary>
        public override void FixEntityId(ICadProduct cadProduct)
        {
            (ComponentFingerprint as EntityFingerprint)?.FixEntityId(cadProduct);
            base.FixEntityId(cadProduct);
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            base.WriteFields(fields);
            if (SourceCadId.HasValue)
            {
                fields.Add("scid", SourceCadId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            fields.Add("trails", OwnerAssemblyTrails);
            fields.Add("component", ComponentFingerprint);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            return base.EqualsSameKind(other) && Equals(ComponentFingerprint, ((InstanceFingerprint)other).ComponentFingerprint);
        }
    }
}
