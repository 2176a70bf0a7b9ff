/*
 * Provides the shared base for occurrences that sit under a component occurrence and point at
 * another entity, as the GD&T occurrence in this document does. The parent component occurrence
 * drives deletion and collapse coverage. It also shapes identity: the unique id is the parent's
 * breadcrumb path extended by the referenced entity's id. These occurrences are leaves, so each
 * hierarchy query returns an empty set. After the object moves to another document,
 * FixYourReferences rebinds the owner and the parent.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Component.Cad.Implementation.Validation;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Implementation.Adaptation;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	[Serializable]
	public abstract class CadDocChildOccurrence : CadDocEntity, ICadChildOccurrence
	{
		ICadComponentOccurrence parent;
		bool isStale;

		public abstract ICadEntity ReferencedEntity
		{
			get;
		}

		public ICadComponentOccurrence Parent => parent;

		/// <summary>
		/// Inside a collapsed assembly, a parent that is not the collapse tree's root makes this
		/// occurrence count as deleted. Otherwise the occurrence is deleted exactly when its parent
		/// is.
		/// </summary>
		public virtual bool IsDeleted => IsCoveredByCollapseAssembly && !parent.IsRootOfCollapseTree ? true : parent.IsDeleted;

		protected CadDocChildOccurrence(ICadDocument ownerDoc, ICadComponentOccurrence parent) : base(ownerDoc)
		{
			this.parent = parent;
		}

		public bool IsStale
		{
			get
			{
				return isStale;
			}
			set
			{
				isStale = value;
			}
		}

		public IEnumerable<ICadOccurrence> GetSubtreeOccurrences()
		{
			return new ICadOccurrence[]{};
		}

		public ICadOccurrence[] GetSubtreeOccurrences(Dictionary<int /* occurrenceId */, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			return new ICadOccurrence[]{};
		}

		public bool IsCoveredByCollapseAssembly => parent.IsCoveredByCollapseAssembly;

		public virtual void FixYourReferences(ICadDocument newOwnerDoc)
		{
			OwnerCadDoc = newOwnerDoc;
			// The parent is looked up by id in the new document's product, so the new owner must
			// be set first.
			parent = newOwnerDoc.GetProduct().OccurrenceById(parent.Id);
		}

		public override DynamicObjectId UniqueId
		{
			get
			{
				// A new path is built from the parent's path, for example parent path [3, 7] with
				// referenced id 12 gives [3, 7, 12]. Two children of one parent therefore differ
				// only by their referenced entity.
				var pb = new CadDocBreadCrumbPath(parent.BreadCrumbPath);
				pb.AddId(ReferencedEntity.Id);
				return new DynamicObjectId(ObjectType.Id, pb);
			}
		}

		public IDynamicObjectWithHierarchy ParentDynamic => Parent;

		public IEnumerable<IDynamicObjectWithHierarchy> GetAllDescendants()
		{
			return GetSubtreeOccurrences();
		}

		public IEnumerable<IDynamicObjectWithHierarchy> GetChildren()
		{
			return new IDynamicObjectWithHierarchy[] {};
		}
	}
}
