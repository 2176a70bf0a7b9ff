/*
 * Exposes the factory's attribute data connectors, which CoreToolkitFactory creates once when its
 * instance is first used.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Factory
{
    /// <summary>The attribute data connectors the factory has installed.</summary>
    public interface IToolkitFactory
    {
        IEnumerable<IAttributeDataConnector> GetAllAttributeDataConnectors();

        /// <summary>
        /// In CoreToolkitFactory, null when no connector has this id.
        /// </summary>
        IAttributeDataConnector GetAttributeDataConnector(AttributeDataConnectorId dataConnectorId);
    }
}
