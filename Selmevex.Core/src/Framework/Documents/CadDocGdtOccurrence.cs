/*
 * Ties a GD&T annotation to the component occurrence it appears under. The 3D and balloon flags,
 * the deletion state and the referenced entity all come from the annotation. The fingerprint pairs
 * the parent occurrence's fingerprint with the annotation's. GetAssociatedEntities resolves the
 * annotation's associations against the owner document's product. After a move to another
 * document, FixYourReferences rebinds the parent and then finds the annotation again by its owner
 * component id and its own id.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Represents the occurrence of a GD&T in an assembly.
    /// This occurrence has no meaningful attributes.
    /// </summary>
    [Serializable]
    public class CadDocGdtOccurrence : CadDocChildOccurrence, ICadGdtOccurrence
    {
        public CadDocGdtOccurrence(ICadDocument inOwnerDoc, ICadGdtAnnotation gdt, ICadComponentOccurrence parent)
            : base(inOwnerDoc, parent)
        {
            Gdt = gdt;

            // use the action of the gdt, not of the occurrence
            actionId = gdt.ActionId;
        }

        #region ICadEntity Implementation

        public override EntityType TypeOfEntity => EntityType.GdtOccurrence;

        #endregion

        #region Fingerprint

        protected override ICoreFingerprint CreateFingerprint()
        {
            // Both casts must succeed: the parent's fingerprint must be an OccurrenceFingerprint
            // and the annotation's a GdtFingerprint, or this throws InvalidCastException.
            return new GdtOccurrenceFingerprint((OccurrenceFingerprint)Parent.Fingerprint, (GdtFingerprint)Gdt.Fingerprint);
        }

        #endregion

        public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.OccurrenceType;

        public ICadGdtAnnotation Gdt { get; private set; }

        public bool IsAnnotation3D => Gdt.IsAnnotation3D;

        public bool IsBalloon => Gdt.IsBalloon;

        /// <summary>
        /// Each id in GdtAssociations is looked up in the product and ids that find nothing are
        /// dropped, so three ids with one unresolved yield two entities; the query is deferred, so
        /// the lookups run when the result is enumerated.
        /// </summary>
        public IEnumerable<IFingerprintable> GetAssociatedEntities()
        {
            ICadProduct product = OwnerCadDoc.GetProduct();
            return from a in Gdt.GdtAssociations.Select(id => new { Id = id, AssociatedEntity = product.FindFingerprintableByCoreEntityId(id) })
                         where a.AssociatedEntity != null
                         select a.AssociatedEntity;
        }

        public ICadDisplayableChild DisplayableChild => Gdt;

        /// <summary>
        /// Unlike the body occurrence, this does not check for null, so a missing annotation throws
        /// here.
        /// </summary>
        public override bool IsDeleted => Gdt.IsDeleted || base.IsDeleted;
        
        public override ICadEntity ReferencedEntity => Gdt;

        public override void FixYourReferences(ICadDocument newOwnerDoc)
        {
            base.FixYourReferences(newOwnerDoc);

            // find my gdt
            Gdt = newOwnerDoc.GetProduct()
                .GdtAnnotationById(Gdt.OwnerComponentId, Gdt.Id);
        }

        public override string ToString()
        {
            return $"CadDocGdtOccurrence '{Gdt.PublishedName}'";
        }
    }
}
