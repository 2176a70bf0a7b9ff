using System;
using System.Collections;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>An event passed on by the application's event broker, with its data.</summary>
    public class BrokeredEventArgs : EventArgs
    {
        public BrokeredEventArgs(BrokeredEventType eventType, IEnumerable data)
        {
            EventType = eventType;
            Data = data ?? new object[0];
        }

        public BrokeredEventType EventType { get; private set; }

        /// <summary>What the event is about (for example the command types that ran); never null.</summary>
        public IEnumerable Data { get; private set; }
    }
}
