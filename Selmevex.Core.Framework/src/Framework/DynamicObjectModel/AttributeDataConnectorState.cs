namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>Whether a data connector can deliver its attributes.</summary>
    public enum AttributeDataConnectorState
    {
        Healthy,
        Warning,
        Error
    }
}
