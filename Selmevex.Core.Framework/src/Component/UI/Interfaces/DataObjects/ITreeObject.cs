using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>A node of the assembly tree: the entity it stands for and its visibility.</summary>
    public interface ITreeObject
    {
        /// <summary>The node's own id in the tree.</summary>
        int ID { get; }

        /// <summary>The id of the entity (occurrence, GD&amp;T, view...) the node stands for.</summary>
        int EntityId { get; }

        EntityType CadEntityType { get; }

        string PublishedName { get; }

        ICoreFingerprint Fingerprint { get; }

        /// <summary>The component occurrence of the node, null for other entities.</summary>
        ICadComponentOccurrence Occurrence { get; }

        /// <summary>The instance the occurrence comes from.</summary>
        ICadInstance OccurrenceInstance { get; }

        /// <summary>The part or assembly the occurrence references.</summary>
        ICadDagComponent Component { get; }

        /// <summary>Shown, hidden or partly shown (some children hidden).</summary>
        EHideFlag Visibility { get; }

        /// <summary>The object the node shows (the entity itself), null for a folder.</summary>
        object DataObject { get; }

        /// <summary>The entity is deleted (the tree strikes it through).</summary>
        bool IsDeleted { get; }

        /// <summary>A recipe action is attached to the entity.</summary>
        bool HasSticker { get; }

        /// <summary>An action of the given command's kind is attached to the entity.</summary>
        bool HasActiveSticker(ECadCommandType commandType);

        /// <summary>The selection item that selects the node's entity.</summary>
        ISelectedItem CreateSelectedItem();
    }
}
