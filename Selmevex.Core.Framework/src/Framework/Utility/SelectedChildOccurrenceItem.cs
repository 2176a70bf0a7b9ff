
/*
 * Selection entry for an entity beneath an occurrence: it reports the given parent occurrence id
 * instead of the entity id, and the base class's equality and hashing use that value.
 */
namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A selected child of an occurrence (GD&amp;T, text box, supplemental geometry).</summary>
    public class SelectedChildOccurrenceItem : SelectedItem
    {
        private readonly int parentOccurrenceId;

        public SelectedChildOccurrenceItem(EntityType typeOfEntity, int parentOccurrenceId, int entityId)
            : base(typeOfEntity, entityId)
        {
            this.parentOccurrenceId = parentOccurrenceId;
        }

        public override int ParentOccurrenceId
        {
            get { return parentOccurrenceId; }
        }
    }
}
