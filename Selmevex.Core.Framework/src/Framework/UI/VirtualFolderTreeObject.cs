/*
 * A tree node that is not an entity of its own: it keeps only its id and caption and takes its
 * parent, occurrence, component, visibility, deletion state and selection from the owner node it
 * sits under. Sticker queries always answer no, and its fingerprint and data object are null.
 */
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.UI
{
    /// <summary>
    /// A folder of the tree that groups the GD&amp;T or the views of an occurrence. It is no
    /// entity: its ID is negative (below -1, which means "no node") and choosing it selects the
    /// occurrence it belongs to.
    /// </summary>
    public class VirtualFolderTreeObject : ITreeObject
    {
        private readonly TreeObject owner;

        public VirtualFolderTreeObject(int id, string caption, TreeObject owner)
        {
            ID = id;
            PublishedName = caption;
            this.owner = owner;
        }

        public int ID { get; private set; }

        public int ParentID
        {
            // The owner is always the parent, so the folder sits directly beneath that node.
            get { return owner.ID; }
        }

        public int EntityId
        {
            // Returns the folder's own id rather than the owner's, so code asking for an entity id
            // gets the folder id.
            get { return ID; }
        }

        public EntityType CadEntityType
        {
            get { return EntityType.None; }
        }

        public string PublishedName { get; private set; }

        public ICoreFingerprint Fingerprint
        {
            get { return null; }
        }

        public ICadComponentOccurrence Occurrence
        {
            get { return owner.Occurrence; }
        }

        public ICadInstance OccurrenceInstance
        {
            get { return owner.OccurrenceInstance; }
        }

        public ICadDagComponent Component
        {
            get { return owner.Component; }
        }

        public EHideFlag Visibility
        {
            // Visibility and deletion come from the owner, so the folder is hidden or deleted
            // together with it.
            get { return owner.Visibility; }
        }

        public object DataObject
        {
            get { return null; }
        }

        public bool IsDeleted
        {
            get { return owner.IsDeleted; }
        }

        public bool HasSticker
        {
            get { return false; }
        }

        public bool HasActiveSticker(ECadCommandType commandType)
        {
            return false;
        }

        public ISelectedItem CreateSelectedItem()
        {
            // Selecting the folder yields the owner's selected item, so choosing the folder
            // selects what the owner stands for.
            return owner.CreateSelectedItem();
        }
    }
}
