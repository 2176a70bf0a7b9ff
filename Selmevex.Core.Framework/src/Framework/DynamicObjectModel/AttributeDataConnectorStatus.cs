/*
 * Pairs a connector state with a message, and offers one shared healthy value.
 */
namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>A data connector's state and, when not healthy, what is wrong.</summary>
    public class AttributeDataConnectorStatus
    {
        public static readonly AttributeDataConnectorStatus Healthy = new AttributeDataConnectorStatus(AttributeDataConnectorState.Healthy, string.Empty);

        public AttributeDataConnectorStatus(AttributeDataConnectorState state, string message)
        {
            State = state;
            // A null message becomes empty, so Message is never null.
            Message = message ?? string.Empty;
        }

        public AttributeDataConnectorState State { get; private set; }

        public string Message { get; private set; }
    }
}
