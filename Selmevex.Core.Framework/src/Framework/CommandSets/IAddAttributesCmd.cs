using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// The command that attaches the attributes of data connectors to the object types.
    /// </summary>
    public interface IAddAttributesCmd : ICadCommand
    {
        /// <summary>
        /// Gets the arguments with the given action id when they belong to the given connector, or
        /// null.
        /// </summary>
        IAddAttributesCmdArgs GetAttributeDataConnector(AttributeDataConnectorId dataConnectorId, int actionId);

        /// <summary>
        /// Gets the first arguments that belong to the given connector, or null.
        /// </summary>
        IAddAttributesCmdArgs GetFirstAttributeDataConnectorWithId(AttributeDataConnectorId dataConnectorId);
    }
}
