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
        /// Values need not be saved with the document's attributes: the connector keeps them
        /// itself, as the imported attributes do.
        /// </summary>
        Optional,

        /// <summary>
        /// Values are saved and kept even when the connector is available.
        /// </summary>
        Preserved
    }
}
