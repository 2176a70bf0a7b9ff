/*
 * Supplies the attributes imported together with the document's entities.
 * AddImportedAttributeValue finds or creates a dynamic attribute of the right data type on the
 * object's type, stamps it with the importing action and registers it as supported by this
 * connector. GetValue, SetValue and RevertValue then pass reads and writes through to the entity's
 * own imported-attribute storage. A private enum lists three name candidate kinds.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Selmevex.Core.Component.AuthoritativeRecord.Implementation.DataContracts;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;

#endregion

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// This class maintains data for a CAD document.
    /// </summary>
    public partial class CadDocument : MarshalByRefObject, ICadDocument
    {
        #region Nested classes

        /// <summary>
        /// This represents the data connector that supplies the attributes
        /// imported together with the document's entities.
        /// </summary>
        [Obfuscation(Exclude = true)]
        private class ImportedAttributeDataConnector : AttributeDataConnector
        {
            #region Constructors

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="dataModel">Data model to use.</param>
            public ImportedAttributeDataConnector(AttributeDataConnectorModel dataModel)
                : base(KnownDataConnectorIds.Imported, dataModel)
            {
            }

            #endregion

            #region Public methods

            /// <summary>
            /// The name of the data connector.
            /// </summary>
            public override string DisplayName
            {
                // The display name carries no qualification, so it is the same as the simple name.
                get { return SimpleDisplayName; }
            }

            /// <summary>
            /// The simple name without qualification of what it refers to.
            /// </summary>
            public override string SimpleDisplayName
            {
                get { return "Imported Attributes"; }
            }

            /// <summary>
            /// Add an imported attribute value
            /// </summary>
            /// <param name="objectContext">Object the attribute applies to</param>
            /// <param name="dataType">Type of data for the attribute</param>
            /// <param name="importingActionId">Action the attribute is getting added in the context of.</param>
            /// <param name="potentialConflicts">Sequence of potential ids to avoid.</param>
            /// <returns></returns>
            public DynamicAttributeId AddImportedAttributeValue(
                IDynamicObject objectContext,
                DynamicAttributeId attributeId,
                Type dataType,
                int importingActionId,
                IEnumerable<DynamicAttributeId> potentialConflicts)
            {
                IDynamicAttributeType dynamicAttribute = null;
                // The requested id is looked up on the object's type, not on the object itself, so
                // the result is shared by every object of that type.
                var result = objectContext.ObjectType.GetAttribute(attributeId);

                if (result == null)
                {
                    dynamicAttribute = CreateAttribute(objectContext, attributeId, dataType);
                }
                else if (result.DataType == dataType)
                {
                    dynamicAttribute = result;
                }
                else
                {
                    // The requested id already exists with another data type, so numbered ids are
                    // probed instead. For example, importing a string "Mass" where "Mass" is a
                    // double tries "Mass1", then "Mass2", and so on, until one can be used.
                    int i = 1;
                    var attributeName = attributeId.Name;
                    while (dynamicAttribute == null)
                    {
                        // Probed ids always use the imported id base, whatever base the requested
                        // id had; only its name is kept.
                        var newAttributeId = new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, attributeName + i);
                        result = objectContext.ObjectType.GetAttribute(newAttributeId);
                        // An id that is unused on the type but listed in potentialConflicts is
                        // skipped, just like one that exists with a different data type.
                        if (result == null && (potentialConflicts == null || !potentialConflicts.Contains(newAttributeId)))
                        {
                            dynamicAttribute = CreateAttribute(objectContext, newAttributeId, dataType);
                        }
                        else if (result?.DataType == dataType)
                        {
                            // An earlier import may already have created this numbered id with the
                            // matching type, and it is reused rather than numbered again.
                            dynamicAttribute = result;
                        }
                        i++;
                    }
                }

                // Both reused and newly created attributes get the importing action id, replacing
                // whatever action id was set before.
                dynamicAttribute.SetCreatingActionId(importingActionId);

                // Wiring is added only once per attribute id, and it ties the attribute to this
                // object's type.
                if (GetSupportedAttribute(dynamicAttribute.Id) == null)
                    AddSupportedAttribute(new AttributeWiring(dynamicAttribute, new CoreDynamicObjectTypeCollection { objectContext.ObjectType }));

                return dynamicAttribute.Id;
            }

            public override object GetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId)
            {
                // GetValue needs only ICadEntity, while SetValue and RevertValue cast to
                // CadDocEntity; a context of another type throws an InvalidCastException.
                var entity = (ICadEntity)nativeAndDynamicObjectContext;
                return entity.GetImportedAttributeValue(attributeId);
            }

            public override void SetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object value, int actionId)
            {
                var entity = (CadDocEntity)nativeAndDynamicObjectContext;
                entity.SetImportedAttributeValue(attributeId, value, actionId);
            }

            public override void RevertValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object originalValue)
            {
                var entity = (CadDocEntity)nativeAndDynamicObjectContext;
                // The original value is written back under the entity's current ActionId, as
                // revert has no action id of its own.
                entity.SetImportedAttributeValue(attributeId, originalValue, entity.ActionId);
            }

            #endregion

            #region Private utilities

            private IDynamicAttributeType CreateAttribute(IDynamicObject objectContext, DynamicAttributeId id, Type type)
            {
                // The attribute's name is taken from the id's Name, and this connector is passed
                // as its owner.
                var attribute = new DynamicAttributeType(this, id, id.Name, type,
                    AttributeOfflineRequirement.Optional, 0L, null, null);
                if (type == typeof(DataTable))
                {
                    // DataTable values are shown in a data grid; other types keep the widget that
                    // DynamicAttributeType sets by default.
                    attribute.UserInterfaceWidget = new UiWidgetInfo((CommonUiWidget.DataGrid));
                }
                // The new attribute is added to the type before it is returned, so later
                // GetAttribute calls, including later probes in the loop above, find it.
                objectContext.ObjectType.AddAttribute(attribute);

                return attribute;
            }

            #endregion
        }

        #region Nested Types

        private enum ProEngineerAdvancedNameCandidateType
        {
            None,
            AfX,
            Asm,
        };

        #endregion

        #endregion
    }
}
