namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Whether an attribute's values are written into saved documents, so they can be read
    /// without the attribute's data connector.
    /// </summary>
    public enum OfflineValueRequirement
    {
        /// <summary>
        /// Values are never saved.
        /// </summary>
        None,

        /// <summary>
        /// Values are saved and used when the connector is not available.
        /// </summary>
        Optional,

        /// <summary>
        /// Values are saved and kept even when the connector is available.
        /// </summary>
        Preserved
    }
}
