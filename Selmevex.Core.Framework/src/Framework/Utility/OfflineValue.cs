using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A stored attribute value of an object whose data connector is not loaded.
    /// </summary>
    [Serializable]
    public class OfflineValue
    {
        public OfflineValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
