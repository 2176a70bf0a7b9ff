using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>
    /// A node of the assembly tree that stands for one entity of the product (an occurrence, a
    /// GD&amp;T or view under it). The node's ID is the entity's id; ParentID is the node above.
    /// </summary>
    public class TreeObject : ITreeObject
    {
        private readonly ICadEntity entity;

        public TreeObject(ICadEntity entity, int parentId)
        {
            this.entity = entity;
            ParentID = parentId;
            Visibility = EHideFlag.Visible;
        }

        public int ID
        {
            get { return entity.Id; }
        }

        /// <summary>The node above; -1 for the root.</summary>
        public int ParentID { get; private set; }

        public int EntityId
        {
            get { return entity.Id; }
        }

        public EntityType CadEntityType
        {
            get { return entity.TypeOfEntity; }
        }

        /// <summary>
        /// The name the tree shows: the published name of the component, GD&amp;T or view,
        /// otherwise the entity's name.
        /// </summary>
        public string PublishedName
        {
            get
            {
                var component = Component;
                if (component != null && !string.IsNullOrEmpty(component.PublishedName))
                {
                    return component.PublishedName;
                }
                var gdtOccurrence = entity as ICadGdtOccurrence;
                if (gdtOccurrence != null && gdtOccurrence.Gdt != null && !string.IsNullOrEmpty(gdtOccurrence.Gdt.PublishedName))
                {
                    return gdtOccurrence.Gdt.PublishedName;
                }
                var viewOccurrence = entity as ICadViewOccurrence;
                if (viewOccurrence != null && viewOccurrence.View != null && !string.IsNullOrEmpty(viewOccurrence.View.PublishedName))
                {
                    return viewOccurrence.View.PublishedName;
                }
                return entity.Name;
            }
        }

        public ICoreFingerprint Fingerprint
        {
            get { return entity.CgxFingerprint; }
        }

        public ICadComponentOccurrence Occurrence
        {
            get { return entity as ICadComponentOccurrence; }
        }

        public ICadInstance OccurrenceInstance
        {
            get { return Occurrence == null ? null : Occurrence.Instance; }
        }

        public ICadDagComponent Component
        {
            get { return Occurrence == null ? null : Occurrence.DagComponent; }
        }

        /// <summary>Set by the visibility commands; shown until then.</summary>
        public EHideFlag Visibility { get; set; }

        public object DataObject
        {
            get { return entity; }
        }

        public bool IsDeleted
        {
            get
            {
                var occurrence = entity as ICadOccurrence;
                return occurrence != null && occurrence.IsDeleted;
            }
        }

        /// <summary>The kinds of recipe action attached to the entity.</summary>
        public ActionFlags Stickers { get; set; }

        public bool HasSticker
        {
            get { return Stickers != ActionFlags.None; }
        }

        public bool HasActiveSticker(ECadCommandType commandType)
        {
            var flag = StickerHelpers.GetActionFlagFromCommandType(commandType);
            return flag != ActionFlags.None && (Stickers & flag) == flag;
        }

        /// <summary>
        /// A child occurrence (GD&amp;T, view...) is selected together with the occurrence it hangs
        /// under.
        /// </summary>
        public ISelectedItem CreateSelectedItem()
        {
            var child = entity as ICadChildOccurrence;
            if (child != null && child.Parent != null)
            {
                return new SelectedChildOccurrenceItem(entity.TypeOfEntity, child.Parent.Id, entity.Id);
            }
            return new SelectedItem(entity.TypeOfEntity, entity.Id);
        }
    }
}
