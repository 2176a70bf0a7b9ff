using System.Collections.Generic;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    public static partial class StandardDynamicObjectTypes
    {
        private static IEventBroker eventBroker;

        /// <summary>The broker told when attributes are removed from the types (null: nobody).</summary>
        public static void SetEventBroker(IEventBroker broker)
        {
            eventBroker = broker;
        }

        private static void NotifyAttributesRemoved(List<DynamicAttributeId> removed)
        {
            if (removed.Count > 0)
            {
                eventBroker?.ReceiveEvent(BrokeredEventType.AttributeRemoved, removed);
            }
        }
    }
}
