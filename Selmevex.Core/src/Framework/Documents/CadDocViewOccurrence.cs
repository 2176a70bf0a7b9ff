/*
 * Represents a named view as seen through a component occurrence. Its fingerprint pairs the parent
 * occurrence's fingerprint with the view's fingerprint. It counts as deleted when the view is
 * deleted. FixYourReferences finds the view's owner component in the new document by id and then
 * the view by its ViewId, throwing if that component is absent.
 */
using System;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
	[Serializable]
	public class CadDocViewOccurrence : CadDocChildOccurrence, ICadViewOccurrence, ICadChildOccurrence, ICadOccurrence, ICadEntity, ICadVariant, IFingerprintable, IDynamicObject, IDynamicObjectWithHierarchy
	{
		public INamedView View { get; private set; }

		public CadDocViewOccurrence(ICadDocument inOwnerDoc, INamedView view, ICadComponentOccurrence parent)
			: base(inOwnerDoc, parent)
		{
			View = view;
		}

		public override EntityType TypeOfEntity
		{
			get { return EntityType.ViewOccurrenceType; }
		}

		protected override ICoreFingerprint CreateFingerprint()
		{
			// The casts throw InvalidCastException if either fingerprint is of another type.
			return new ViewOccurrenceFingerprint((OccurrenceFingerprint)Parent.Fingerprint, (ViewFingerprint)View.Fingerprint);
		}

		public override IDynamicObjectType ObjectType
		{
			get { return StandardDynamicObjectTypes.OccurrenceType; }
		}

		public override bool IsDeleted
		{
			get
			{
				if (View.IsDeleted)
				{
					return true;
				}
				return base.IsDeleted;
			}
		}

		public override ICadEntity ReferencedEntity
		{
			get { return View;}
		}

		public override void FixYourReferences(ICadDocument newOwnerDoc)
		{
			base.FixYourReferences(newOwnerDoc);
			// Both the component id and the ViewId are read from the old view before View is
			// replaced.
			ICadDagComponent component = newOwnerDoc.GetProduct().ComponentById(View.OwnerComponent.Id);
			if(null == component)
			{
				throw new Exception("CadDocViewOccurrence.FixYourReferences - component is null:  " + View.OwnerComponent.Id);
			}
			// The result of GetViewById is assigned as returned.
			View = component.GetViewById(View.ViewId);
		}
	}
}
