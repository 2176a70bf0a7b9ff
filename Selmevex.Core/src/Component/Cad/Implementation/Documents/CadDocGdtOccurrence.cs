/*
 * Places a GD&T annotation into the occurrence tree beneath a component occurrence. The action id
 * comes from the annotation. The fingerprint combines the parent occurrence's and the annotation's
 * fingerprints. Deletion follows the annotation first and then the inherited parent rules.
 * Associated entities are resolved by id through the owning document's product. FixYourReferences
 * rebinds the parent before looking the annotation up again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Implementation.Adaptation;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Model;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Interfaces.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	[Serializable]
	public class CadDocGdtOccurrence : CadDocChildOccurrence, ICadGdtOccurrence
	{
		ICadGdtAnnotation gdt;

		public CadDocGdtOccurrence(ICadDocument inOwnerDoc, ICadGdtAnnotation gdt, ICadComponentOccurrence parent) : base(inOwnerDoc, parent)
		{
			this.gdt = gdt;
			actionId = gdt.ActionId;
		}

		public override EntityType TypeOfEntity => EntityType.CadDocGdtOccurrence;

		protected override ICoreFingerprint CreateFingerprint()
		{
			// Both casts throw InvalidCastException if the parent or annotation fingerprint is of
			// another type.
			return new GdtOccurrenceFingerprint((OccurrenceFingerprint)Parent.Fingerprint, (GdtFingerprint)gdt.Fingerprint);
		}

		public override IDynamicObjectType ObjectType => StandardDynamicObjectTypes.OccurrenceType;

		public ICadGdtAnnotation Gdt => gdt;

		public bool IsAnnotation3D => Gdt.IsAnnotation3D;

		public bool IsBalloon => Gdt.IsBalloon;

		public IEnumerable<IFingerprintable> GetAssociatedEntities()
		{
			var product = OwnerCadDoc.GetProduct();

			// Each association id is looked up in the product, and ids with no match are dropped,
			// so the result can be shorter than GdtAssociations. The query is lazy: lookups run on
			// enumeration, against the product fetched above.
			return
				Gdt.GdtAssociations
					.Select(id => new
								  {
									  id,
									  associatedEntity =
										  product
											  .FindFingerprintableByCoreEntityId(id)
								  })
					.Where(a => a.associatedEntity != null)
					.Select(a => a.associatedEntity);
		}

		public ICadDisplayableChild DisplayableChild => gdt;

		/// <summary>
		/// A deleted annotation makes the occurrence deleted regardless of the parent.
		/// </summary>
		public override bool IsDeleted => gdt.IsDeleted ? true : base.IsDeleted;

		public override ICadEntity ReferencedEntity => Gdt;

		public override void FixYourReferences(ICadDocument newOwnerDoc)
		{
			base.FixYourReferences(newOwnerDoc);
			// The owner component id and annotation id are taken from the old annotation before it
			// is replaced.
			gdt = newOwnerDoc.GetProduct().GdtAnnotationById(gdt.OwnerComponentId, gdt.Id);
		}

		public override string ToString()
		{
			return "CadDocGdtOccurrence '" + gdt.PublishedName + "'";
		}
	}
}
