using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Names the entity that an event is about.
    /// </summary>
    [Serializable]
    public class EntityIdEventArgs : EventArgs
    {
        public EntityIdEventArgs(int entityId)
        {
            EntityId = entityId;
        }

        public int EntityId { get; }
    }
}
