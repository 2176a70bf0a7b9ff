/*
 * Base class for occurrences that are leaves under a component occurrence: they report no children
 * and no subtree, and their ancestors and collapse-assembly coverage come from the chain of
 * parents. The unique id extends the parent's breadcrumb path with the id of the entity that the
 * subclass returns from ReferencedEntity. FixYourReferences rebinds the owner document and the
 * parent when the occurrence is moved to another document.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A component occurrence that can have a valid path to the root
    /// </summary>
    [Serializable]
    public abstract class CadDocChildOccurrence : CadDocEntity, ICadChildOccurrence
    {
        protected CadDocChildOccurrence(ICadDocument ownerDoc, ICadComponentOccurrence parent)
            : base(ownerDoc)
        {
            this.Parent = parent;
        }

        public ICadComponentOccurrence Parent { get; private set; }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is deleted when the parent is deleted, or
        /// when it is covered by a collapse assembly whose parent is not the root of the collapse
        /// tree.
        /// </summary>
        public virtual bool IsDeleted => IsCoveredByCollapseAssembly && !Parent.IsRootOfCollapseTree || Parent.IsDeleted;

        private bool isStale;

        public bool IsStale
        {
            get => isStale;
            set => isStale = value;
        }

        #region Assembly Graph behavior

        /// <summary>
        /// A leaf has no subtree, so both overloads return an empty array, and the map is ignored.
        /// </summary>
        public IEnumerable<ICadOccurrence> GetSubtreeOccurrences()
        {
            return new ICadOccurrence[] { };
        }

        public ICadOccurrence[] GetSubtreeOccurrences(Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            return new ICadOccurrence[] { };
        }

        public IEnumerable<ICadOccurrence> GetAncestors()
        {
            if (Parent == null)
            {
                return new List<ICadOccurrence>();
            }
            // Appends the parent after the parent's own ancestors, so the sequence ends with the
            // direct parent and is empty when there is no parent.
            return Parent.GetAncestors().Concat(new ICadComponentOccurrence[] {Parent});
        }

        // if I am part of a collapse assembly, the collapse assembly occurrence is always my great ancestor
        public bool IsCoveredByCollapseAssembly => Parent.IsCoveredByCollapseAssembly;

        #endregion

        #region Xml persistence

        public virtual void FixYourReferences(ICadDocument newOwnerDoc)
        {
            OwnerCadDoc = newOwnerDoc;
            // The parent is found again by id in the new document's product, so that product must
            // already hold an occurrence with this id.
            Parent = newOwnerDoc.GetProduct().OccurrenceById(Parent.Id);
        }

        #endregion

        #region IDynamicObject implementation

        public override DynamicObjectId UniqueId
        {
            get
            {
                // Builds the path from the parent's breadcrumb and appends the referenced entity's
                // id, so a parent path ending in 5 and an entity id of 9 yield a path that ends
                // with 5 and then 9.
                var breadCrumb = new CadDocBreadCrumbPath(Parent.BreadCrumbPath);
                breadCrumb.AddId(ReferencedEntity.Id);
                return new DynamicObjectId(ObjectType.Id, breadCrumb);
            }
        }

        #endregion

        #region IDynamicObjectWithHierarchy

        public IDynamicObjectWithHierarchy ParentDynamic => Parent;

        public IEnumerable<IDynamicObjectWithHierarchy> GetAllDescendants()
        {
            // Always empty, because GetSubtreeOccurrences returns nothing for a leaf.
            return GetSubtreeOccurrences();
        }

        public IEnumerable<IDynamicObjectWithHierarchy> GetChildren()
        {
            return new IDynamicObjectWithHierarchy[] { };
        }

        #endregion

        #region subclass responsibilities

        public abstract ICadEntity ReferencedEntity { get; }

        #endregion
    }
}
