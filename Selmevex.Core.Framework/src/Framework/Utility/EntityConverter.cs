using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Turns the entities a query found into the entities of one object type that a command
    /// changes: a component occurrence stands for its component or its instance, and an instance
    /// for the component it places. Entities that do not lead to the type give null.
    /// </summary>
    public class EntityConverter
    {
        private readonly DynamicObjectTypeId targetObjectTypeId;

        /// <param name="targetObjectTypeId">The wanted type; InvalidId keeps every entity as it is.</param>
        public EntityConverter(DynamicObjectTypeId targetObjectTypeId)
        {
            this.targetObjectTypeId = targetObjectTypeId;
        }

        public ICadEntity ConvertEntity(ICadEntity entity)
        {
            if (entity == null || targetObjectTypeId == DynamicObjectTypeId.InvalidId)
            {
                return entity;
            }

            if (entity.ObjectType.Id == targetObjectTypeId)
            {
                return entity;
            }

            bool wantsComponent = targetObjectTypeId == StandardDynamicObjectTypes.ComponentType.Id;
            bool wantsInstance = targetObjectTypeId == StandardDynamicObjectTypes.InstanceType.Id;

            if (entity is ICadComponentOccurrence occurrence)
            {
                if (wantsComponent)
                {
                    return occurrence.DagComponent;
                }
                if (wantsInstance)
                {
                    return occurrence.Instance;
                }
            }

            if (entity is ICadInstance instance && wantsComponent)
            {
                return instance.ReferencedEntity;
            }

            return null;
        }
    }
}
