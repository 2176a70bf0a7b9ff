using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Ids of the attribute data connectors the application itself relies on.
    /// </summary>
    public static class KnownDataConnectorIds
    {
        /// <summary>
        /// The connector of attributes imported together with CAD entities.
        /// </summary>
        public static readonly AttributeDataConnectorId Imported = new AttributeDataConnectorId("5B0E4C7A-2D91-4F38-86A3-E17C9D2B40F6");

        /// <summary>
        /// The connector of the standard attributes every document has (the id recipes carry).
        /// </summary>
        public static readonly AttributeDataConnectorId Standard = new AttributeDataConnectorId("3EA54A23-D783-423D-84D5-E86348D57BC7");

        /// <summary>
        /// The connector of process planning attributes.
        /// </summary>
        public static readonly AttributeDataConnectorId ProcessPlanningExpress = new AttributeDataConnectorId("E2874B05-6A1C-4D93-9F7E-0C5B38D1A26F");
    }
}
