using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of a part, assembly or instance: name, position among entities of the
    /// same name, geometric signature and the action that created it. Two such fingerprints are
    /// equal when these agree (the signature within tolerance) and their ids, where both have
    /// one, are the same.
    /// </summary>
    [Serializable]
    public abstract class DagEntityFingerprint : EntityFingerprint, IDagEntityFingerprint
    {
        protected DagEntityFingerprint(int? entityId, string name, int nameIndex, CadGeometricSignature signature, int actionId)
            : base(entityId, name)
        {
            NameIndex = nameIndex;
            Signature = signature != null ? new CadGeometricSignature(signature) : new CadGeometricSignature();
            ActionId = actionId;
        }

        internal DagEntityFingerprint(FingerprintFields fields)
            : this(fields.GetNullableInt("id"), fields.GetString("name"), fields.GetInt("index", 0), fields.GetSignature("sig"), fields.GetInt("action", -1))
        {
        }

        /// <summary>
        /// The action that created the entity; -1 matches any action.
        /// </summary>
        public int ActionId { get; set; }

        /// <summary>
        /// The position of the entity among entities with the same name.
        /// </summary>
        public int NameIndex { get; protected set; }

        public CadGeometricSignature Signature { get; protected set; }

        /// <summary>
        /// Fills in name and signature from the entity the id refers to, when missing.
        /// </summary>
        public override ICoreFingerprint AddMissingFingerprintInformation(ICadProduct cadProduct)
        {
            base.AddMissingFingerprintInformation(cadProduct);
            if (EntityId.HasValue && Signature.Amount < 0 && !Signature.IsSixValue)
            {
                ICadDagBase entity = cadProduct.FindEntityByFingerprint(this) as ICadDagBase;
                if (entity?.GeometricSignature != null)
                {
                    Signature = new CadGeometricSignature(entity.GeometricSignature);
                }
            }
            return this;
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("id", EntityId);
            fields.Add("name", Name);
            fields.Add("index", NameIndex);
            fields.Add("sig", Signature);
            fields.Add("action", ActionId);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            DagEntityFingerprint dag = (DagEntityFingerprint)other;
            return Name == dag.Name &&
                   ActionId == dag.ActionId &&
                   NameIndex == dag.NameIndex &&
                   Signature.Equals(dag.Signature) &&
                   EntityIdsAgree(dag);
        }

        protected override int GetSameKindHashCode()
        {
            return HashOf(Name) ^ (ActionId * 397) ^ (NameIndex * 7919);
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            DagEntityFingerprint dag = (DagEntityFingerprint)other;
            int result = CompareNames(Name, dag.Name);
            if (result == 0)
            {
                result = ActionId.CompareTo(dag.ActionId);
            }
            if (result == 0)
            {
                result = NameIndex.CompareTo(dag.NameIndex);
            }
            if (result == 0)
            {
                result = CompareSignatures(Signature, dag.Signature, withTolerance);
            }
            return result;
        }
    }
}
