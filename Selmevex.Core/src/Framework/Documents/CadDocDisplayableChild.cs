/*
 * Serves as the base for document entities that belong to a DAG component and carry a displayable
 * set of primitives. It keeps a reference to its owning component, which is not serialized. It
 * uses the owner's action id when its own is unset, and falls back to other names when no
 * published name is set. Changes to the visual representation and to the deleted flag are reported
 * through NotifyObservers. A geometric signature is computed from the primitives on first access
 * and kept from then on.
 */
using System;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Utility.CustomEventArgs;

namespace Selmevex.Core.Framework.Documents
{
	[Serializable]
	public abstract class CadDocDisplayableChild : CadDocEntity, ICadDisplayableChild, ICadEntity, ICadVariant, IFingerprintable, IDynamicObject
	{
		/// <summary>
		/// Excluded from serialization, so after deserialization this is null until assigned
		/// through OwnerComponent; OwnerComponentId, ActionId and the VisualRepresentation setter
		/// all dereference it.
		/// </summary>
		[NonSerialized]
		private ICadDagComponent ownerComponent;
		private Primitives.Primitives primitives;
		private bool isDeleted;
		private CadGeometricSignature geometricSignature;
		private string publishedName;

		protected CadDocDisplayableChild(ICadDagComponent ownerComponent)
			: base(ownerComponent.OwnerCadDoc, null)
		{
			this.ownerComponent = ownerComponent;
			primitives = new Primitives.Primitives();
		}

		public ICadDagComponent OwnerComponent
		{
			get { return ownerComponent; }
			set { ownerComponent = value; }
		}


		public int OwnerComponentId
		{
			get { return ownerComponent.Id; }
		}

		public override int ActionId
		{
			get
			{
				// The value -1 means no action id of its own, so the owning component's action id
				// is reported instead.
				if (actionId == -1)
					return ownerComponent.ActionId;
				return actionId;
			}
			set { actionId = value; }
		}

		public Primitives.Primitives VisualRepresentation
		{
			get { return primitives; }
			set
			{
				primitives = value;
				//Add OwnerComponent.Id to Update Messages to solve the issue of duplicate
				//			GDI+ objects being created in TrueView cloned components.
				this.NotifyObservers(ownerComponent.Id, DocUpdateType.Viewable);
			}
		}

		/// <summary>
		/// Replaces the primitives without notifying observers, unlike the VisualRepresentation
		/// setter.
		/// </summary>
		public void SetVisualRepresentationQuiet(Primitives.Primitives value)
		{
			primitives = value;
		}

		public string PublishedName
		{
			// Resolution order is the explicit value, then OriginalPublishedName, then Name;
			// assigning null restores the fallback.
			get { return publishedName ?? OriginalPublishedName ?? Name; }
			set { publishedName = value; }
		}

		public string OriginalPublishedName { get; set; }

		public override EntityType TypeOfEntity
		{
			get { return EntityType.None; }
		}

		protected override ICoreFingerprint CreateFingerprint()
		{
			return null;
		}

		public bool IsDeleted
		{
			get { return isDeleted; }
			set
			{
				// Returning early on an unchanged value means observers hear only real transitions
				// of the deleted flag.
				if (isDeleted == value)
					return;

				isDeleted = value;
				this.NotifyObservers(DocUpdateType.Deleted);
			}
		}

		public CadGeometricSignature GeometricSignature
		{
			get
			{
				// Computed once on first access and reused afterwards.
				if (geometricSignature == null)
					geometricSignature = GetGeometricSignature();
				return geometricSignature;
			}
		}

		private CadGeometricSignature GetGeometricSignature()
		{
			// GetCentroidLengthPointOn fills c, the diagonal size and n through ref parameters;
			// the float coordinates are then widened into Vector3d for the signature.
			Coords3f c = default(Coords3f), n = default(Coords3f);
			float sizeOfLongestDiagonal = 0f;
			this.VisualRepresentation.GetCentroidLengthPointOn(ref c, ref sizeOfLongestDiagonal, ref n);
			return new CadGeometricSignature(sizeOfLongestDiagonal, new Vector3d(c.x, c.y, c.z), new Vector3d(n.x, n.y, n.z));
		}

		/// <summary>
		/// Derived types decide how an update without a component id is reported; IsDeleted uses it
		/// for deletion changes.
		/// </summary>
		protected abstract void NotifyObservers(DocUpdateType docUpdateType);
	}
}
