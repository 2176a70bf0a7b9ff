using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// Base of the fingerprints of definitions owned by a component (GD&amp;T, supplemental
    /// geometry, overlay text boxes). Such a definition is recognised within its owner by its
    /// kind, its geometric signature and its position among owned items with the same signature;
    /// the name only breaks ties, so a renamed item is still found.
    /// </summary>
    [Serializable]
    public abstract class DisplayableChildFingerprint : EntityFingerprint
    {
        protected DisplayableChildFingerprint(int? entityId, string sourceCadId, string name, CadGeometricSignature signature,
            ICoreFingerprint componentFingerprint, int signatureIndex)
            : base(entityId, name)
        {
            SourceCadId = sourceCadId;
            Signature = signature != null ? new CadGeometricSignature(signature) : new CadGeometricSignature();
            ComponentFingerprint = componentFingerprint;
            SignatureIndex = signatureIndex;
        }

        internal DisplayableChildFingerprint(FingerprintFields fields)
            : this(fields.GetNullableInt("id"), fields.GetString("scid"), fields.GetString("name"), fields.GetSignature("sig"),
                fields.GetFingerprint("component"), fields.GetInt("index", 0))
        {
        }

        /// <summary>
        /// The id the item had in the source CAD file, or null.
        /// </summary>
        public string SourceCadId { get; }

        public CadGeometricSignature Signature { get; }

        /// <summary>
        /// The fingerprint of the owning part or assembly.
        /// </summary>
        public ICoreFingerprint ComponentFingerprint { get; }

        /// <summary>
        /// The position of the item among the owner's items with an equal signature.
        /// </summary>
        public int SignatureIndex { get; }

        /// <summary>
        /// The kind of item, such as the GD&amp;T type, as text; part of equality and ordering.
        /// </summary>
        protected abstract string TypeText { get; }

        /// <summary>
        /// The owner is fixed first, since the item is looked up through it.
        /// </summary>
        public override void FixEntityId(ICadProduct cadProduct)
        {
            (ComponentFingerprint as EntityFingerprint)?.FixEntityId(cadProduct);
            base.FixEntityId(cadProduct);
        }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("id", EntityId);
            fields.Add("scid", SourceCadId);
            fields.Add("type", TypeText);
            fields.Add("name", Name);
            fields.Add("sig", Signature);
            fields.Add("component", ComponentFingerprint);
            fields.Add("index", SignatureIndex);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            DisplayableChildFingerprint child = (DisplayableChildFingerprint)other;
            return TypeText == child.TypeText &&
                   SignatureIndex == child.SignatureIndex &&
                   Signature.Equals(child.Signature) &&
                   EntityIdsAgree(child);
        }

        protected override int GetSameKindHashCode()
        {
            return (HashOf(TypeText) * 397) ^ SignatureIndex;
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            DisplayableChildFingerprint child = (DisplayableChildFingerprint)other;
            int result = CompareNames(TypeText, child.TypeText);
            if (result == 0)
            {
                result = SignatureIndex.CompareTo(child.SignatureIndex);
            }
            return result != 0 ? result : CompareSignatures(Signature, child.Signature, withTolerance);
        }
    }
}
