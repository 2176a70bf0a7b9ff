using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Arguments that attach the attributes of one data connector to object types.
    /// </summary>
    public interface IAddAttributesCmdArgs : ICadCommandArgs, Selmevex.Core.Framework.Formats.IArgsWithOptions
    {
        /// <summary>
        /// Gets or sets the data connector the attributes come from.
        /// </summary>
        AttributeDataConnectorId DataConnectorId { get; set; }

        /// <summary>
        /// Gets the attribute records: each names an attribute and the object types it goes to.
        /// </summary>
        IList<AttributeSettingsRecord> AttributeRecords { get; }

        /// <summary>
        /// Gets every object type and attribute pair of the records.
        /// </summary>
        IEnumerable<DynamicObjectTypeAttributeIdTuple> AttributeTuples { get; }

        /// <summary>
        /// Gets the data connector named by DataConnectorId.
        /// </summary>
        IAttributeDataConnector GetDataConnector();

        void AddAttribute(AttributeSettingsRecord record);

        void RemoveAttribute(DynamicAttributeId attributeId);

        void RemoveObjectType(DynamicObjectTypeAttributeIdTuple tuple);
    }
}
