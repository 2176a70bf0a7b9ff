using System.Collections;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Applications
{
    /// <summary>
    /// Receives the events that documents and recipes broadcast to the application.
    /// </summary>
    public interface IEventBroker
    {
        void ReceiveEvent(BrokeredEventType eventType, IEnumerable data);
    }
}
