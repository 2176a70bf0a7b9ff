namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// What a data connector asks for an attribute's values when documents are saved.
    /// </summary>
    public enum AttributeOfflineRequirement
    {
        /// <summary>
        /// Values are not saved.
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
