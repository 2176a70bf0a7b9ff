using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Factory
{
    /// <summary>
    /// What the running program offers the data connectors: its recipe, product and the saved
    /// attribute values (set by the workstation's main window).
    /// </summary>
    public sealed partial class CoreToolkitFactory
    {
        /// <summary>The host's model for data connectors, or null outside the workstation.</summary>
        public AttributeDataConnectorModel DataConnectorModel { get; set; }
    }
}
