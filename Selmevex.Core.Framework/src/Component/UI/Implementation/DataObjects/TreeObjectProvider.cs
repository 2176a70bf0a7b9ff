using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.UI;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>
    /// The assembly tree's model built from a product: one node per component occurrence, and
    /// under each a "GD&amp;T" and a "Views" folder holding its GD&amp;T and view occurrences (and
    /// folders of its supplemental geometry and text boxes, when it has any).
    /// TreeObjects is the flat list the tree control binds to (ID and ParentID link the nodes).
    /// </summary>
    public partial class TreeObjectProvider : ITreeObjectProvider
    {
        private ICadProduct product;
        private readonly Dictionary<int, ITreeObject> byId = new Dictionary<int, ITreeObject>();
        private int pauseCount;
        private int nextFolderId;

        public TreeObjectProvider(ICadProduct product)
        {
            this.product = product;
            TreeObjects = new BindingList<ITreeObject>();
            Rebuild();
        }

        public BindingList<ITreeObject> TreeObjects { get; private set; }

        /// <summary>
        /// Builds the nodes again from the product's occurrence tree; the list reports one reset
        /// (later, if updates are paused).
        /// </summary>
        public void Rebuild()
        {
            TreeObjects.RaiseListChangedEvents = false;
            TreeObjects.Clear();
            byId.Clear();
            nextFolderId = -2;
            if (product.RootOccurrence != null)
            {
                AddOccurrence(product.RootOccurrence, -1);
            }
            if (pauseCount == 0)
            {
                TreeObjects.RaiseListChangedEvents = true;
                TreeObjects.ResetBindings();
            }
        }

        public double MaxPartSize
        {
            get
            {
                var sizes = product.Parts.Select(part => part.CalculateBoundingBox(true)).Where(box => !box.IsEmpty()).Select(box => box.Size()).ToList();
                return sizes.Count == 0 ? 0.0 : sizes.Max();
            }
        }

        public ITreeObject GetTreeObject(int entityId)
        {
            ITreeObject treeObject;
            byId.TryGetValue(entityId, out treeObject);
            return treeObject;
        }

        /// <summary>
        /// The entity ids of the nodes right under the given ones, looking through folders.
        /// </summary>
        public IEnumerable<int> GetChildTreeObjectEntityIds(IEnumerable<int> entityIds)
        {
            var result = new List<int>();
            foreach (var id in entityIds)
            {
                foreach (var child in Children(id))
                {
                    if (child is VirtualFolderTreeObject)
                    {
                        result.AddRange(Children(child.ID).Select(c => c.EntityId));
                    }
                    else
                    {
                        result.Add(child.EntityId);
                    }
                }
            }
            return result;
        }

        public IEnumerable<Tuple<ICadComponentOccurrence, EHideFlag>> GetPartOccurrenceVisibility()
        {
            return TreeObjects.OfType<PartOccurrence>().Select(node => Tuple.Create(node.Occurrence, node.Visibility)).ToList();
        }

        public IEnumerable<ICadChildOccurrence> GetVisibleChildOccurrences()
        {
            return TreeObjects.Where(node => node.Visibility != EHideFlag.Hidden).Select(node => node.DataObject).OfType<ICadChildOccurrence>().ToList();
        }

        public IEnumerable<int> GetVisibleOrPartiallyVisiblePartOccurrenceIdsOrGdtOccurrenceIdsOrSupplementalGeometryOccurrenceIds()
        {
            return TreeObjects
                .Where(node => node.Visibility != EHideFlag.Hidden)
                .Where(node => node.DataObject is ICadPartOccurrence || node.DataObject is ICadGdtOccurrence || node.DataObject is ICadSupplementalGeometryOccurrence)
                .Select(node => node.EntityId)
                .ToList();
        }

        /// <summary>
        /// Stops the list reporting changes until the matching ResumeTreeUpdates; pauses nest.
        /// </summary>
        public void PauseTreeUpdates()
        {
            pauseCount++;
            TreeObjects.RaiseListChangedEvents = false;
        }

        /// <summary>
        /// The last resume reports one reset for everything changed while paused.
        /// </summary>
        public void ResumeTreeUpdates()
        {
            if (pauseCount == 0)
            {
                throw new InvalidOperationException("ResumeTreeUpdates without PauseTreeUpdates.");
            }
            if (--pauseCount == 0)
            {
                TreeObjects.RaiseListChangedEvents = true;
                TreeObjects.ResetBindings();
            }
        }

        private IEnumerable<ITreeObject> Children(int id)
        {
            return TreeObjects.Where(node => ParentOf(node) == id);
        }

        private static int ParentOf(ITreeObject node)
        {
            var entityNode = node as TreeObject;
            if (entityNode != null)
            {
                return entityNode.ParentID;
            }
            var folder = node as VirtualFolderTreeObject;
            return folder != null ? folder.ParentID : -1;
        }

        private void AddOccurrence(ICadComponentOccurrence occurrence, int parentId)
        {
            var partOccurrence = occurrence as ICadPartOccurrence;
            var node = partOccurrence != null ? new PartOccurrence(partOccurrence, parentId) : new TreeObject(occurrence, parentId);
            Add(node);
            AddFolder("GD&T", node, occurrence.GdtNodes);
            AddFolder("Views", node, occurrence.ViewNodes);
            AddFolder("Supplemental Geometry", node, occurrence.SupplementalGeometryNodes);
            AddFolder("Text Boxes", node, occurrence.OverlayTextBoxNodes);
            var assemblyOccurrence = occurrence as ICadAssemblyOccurrence;
            if (assemblyOccurrence != null)
            {
                foreach (var child in assemblyOccurrence.Nodes)
                {
                    AddOccurrence(child, occurrence.Id);
                }
            }
        }

        /// <summary>
        /// A folder is only added when it has something in it.
        /// </summary>
        private void AddFolder(string caption, TreeObject owner, IEnumerable<ICadChildOccurrence> children)
        {
            var list = children == null ? new List<ICadChildOccurrence>() : children.ToList();
            if (list.Count == 0)
            {
                return;
            }
            var folder = new VirtualFolderTreeObject(nextFolderId--, caption, owner);
            Add(folder);
            foreach (var child in list)
            {
                Add(new TreeObject(child, folder.ID));
            }
        }

        private void Add(ITreeObject node)
        {
            byId[node.ID] = node;
            TreeObjects.Add(node);
        }
    }
}
