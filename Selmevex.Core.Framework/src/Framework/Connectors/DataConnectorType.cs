namespace Selmevex.Core.Framework.Connectors
{
    /// <summary>
    /// Where a data connector reads and writes its data.
    /// </summary>
    public enum DataConnectorType
    {
        File,
        Database
    }
}
