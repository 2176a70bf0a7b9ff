/*
 * Connects imported attributes to CAD document entities. Setting a value casts the dynamic-object
 * context to CadDocEntity and stores the value as an imported attribute. Reverting writes the
 * original value back the same way. The file also declares a private enum with three named values.
 */
using System;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Implementation.Documents;
using Selmevex.Core.Component.Cad.Implementation.Exceptions;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Primitives;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Exceptions;
using Selmevex.Core.Framework.Implementation.Utilities;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.Documents.Primitives.Users;
using Selmevex.Core.Framework.Interfaces.ExternalLogging;
using Selmevex.Core.Framework.Interfaces.Factories;
using Selmevex.Core.Framework.Interfaces.Decorators;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public partial class CadDocument : MarshalByRefObject, ICadDocument
    {
        private partial class ImportedAttributeDataConnector : AttributeDataConnector
        {
            public override void SetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object value, int actionId)
            {
                // The cast throws InvalidCastException if the context is not a CadDocEntity.
                CadDocEntity cadDocEntity = (CadDocEntity)nativeAndDynamicObjectContext;
                cadDocEntity.SetImportedAttributeValue(attributeId, value, actionId);
            }

            public override void RevertValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object originalValue)
            {
                CadDocEntity cadDocEntity = (CadDocEntity)nativeAndDynamicObjectContext;
                // A revert has no action id of its own, so it reuses the entity's current
                // ActionId.
                cadDocEntity.SetImportedAttributeValue(attributeId, originalValue, cadDocEntity.ActionId);
            }
        }

        private enum ProEngineerAdvancedNameCandidateType
        {
            None = 0,
            AfX = 1,
            Asm = 2,
        }
    }
}
