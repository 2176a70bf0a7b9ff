
namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A selected entity (occurrence, query, document...); equal when type and id are.</summary>
    public class SelectedItem : ISelectedItem
    {
        public SelectedItem(EntityType typeOfEntity, int entityId)
        {
            TypeOfEntity = typeOfEntity;
            EntityId = entityId;
        }

        public int EntityId { get; private set; }

        public EntityType TypeOfEntity { get; private set; }

        /// <summary>The occurrence the entity sits under; the entity itself for a plain item.</summary>
        public virtual int ParentOccurrenceId
        {
            get { return EntityId; }
        }

        public virtual bool HasFaceInfo
        {
            get { return false; }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ISelectedItem;
            return other != null && other.GetType() == GetType() && other.TypeOfEntity == TypeOfEntity
                && other.EntityId == EntityId && other.ParentOccurrenceId == ParentOccurrenceId;
        }

        public override int GetHashCode()
        {
            return (EntityId * 397) ^ TypeOfEntity.GetHashCode() ^ ParentOccurrenceId;
        }

        public override string ToString()
        {
            return TypeOfEntity + " " + EntityId;
        }
    }
}
