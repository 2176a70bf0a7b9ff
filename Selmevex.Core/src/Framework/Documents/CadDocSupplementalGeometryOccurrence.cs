/*
 * Represents one appearance of a supplemental geometry inside a component occurrence, tying the
 * geometry to its parent occurrence. Its fingerprint combines the parent occurrence's fingerprint
 * with the geometry's fingerprint. It counts as deleted whenever the geometry itself is deleted.
 * When the occurrence moves to another document, FixYourReferences re-resolves the geometry there
 * by its core entity id.
 */
using System;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
	[Serializable]
	public class CadDocSupplementalGeometryOccurrence : CadDocChildOccurrence, ICadSupplementalGeometryOccurrence, ICadDisplayableChildOccurrence, ICadChildOccurrence, ICadOccurrence, ICadEntity, ICadVariant, IFingerprintable, IDynamicObject, IDynamicObjectWithHierarchy
	{
		public ICadSupplementalGeometry SupplementalGeometry { get; private set; }

		public CadDocSupplementalGeometryOccurrence(ICadDocument inOwnerDoc, ICadSupplementalGeometry geometry, ICadComponentOccurrence parent)
			: base(inOwnerDoc, parent)
		{
			SupplementalGeometry = geometry;
		}

		public override EntityType TypeOfEntity
		{
			get { return EntityType.SupplementalGeometryOccurrenceType; }
		}

		protected override ICoreFingerprint CreateFingerprint()
		{
			// The casts throw InvalidCastException if either fingerprint is of another type.
			return new SupplementalGeometryOccurrenceFingerprint((OccurrenceFingerprint)Parent.Fingerprint, (SupplementalGeometryFingerprint)SupplementalGeometry.Fingerprint);
		}

		public override IDynamicObjectType ObjectType
		{
			get { return StandardDynamicObjectTypes.OccurrenceType; }
		}

		public ICadDisplayableChild DisplayableChild
		{
			get { return SupplementalGeometry; }
		}

		public override bool IsDeleted
		{
			get
			{
				// A deleted geometry makes the occurrence deleted regardless of its own state.
				if (SupplementalGeometry.IsDeleted)
				{
					return true;
				}
				return base.IsDeleted;
			}
		}

		public override ICadEntity ReferencedEntity
		{
			get { return SupplementalGeometry; }
		}

		public override void FixYourReferences(ICadDocument newOwnerDoc)
		{
			base.FixYourReferences(newOwnerDoc);
			// The id is built from the current geometry before the property is overwritten, so the
			// lookup must happen while it still refers to the previous document's object.
			SupplementalGeometry = (ICadSupplementalGeometry)newOwnerDoc.GetProduct().FindEntityByCoreEntityId(CoreEntityIdFactory.CreateCoreEntityId(SupplementalGeometry));
		}

		/// <summary>
		/// PublishedName falls back to the original published name and then to the entity name.
		/// </summary>
		public override string ToString()
		{
			return "CadDocSupplementalGeometryOccurrence '" + SupplementalGeometry.PublishedName + "'";
		}
	}
}
