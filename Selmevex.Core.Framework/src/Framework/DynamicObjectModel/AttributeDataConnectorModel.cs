using System;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// What a data connector may ask of its host: the current recipe, the current product, and
    /// the saved (offline) value of an attribute of an object. Any of them may be missing.
    /// </summary>
    public class AttributeDataConnectorModel
    {
        private readonly Func<ICadScriptDocument> getScriptDocument;
        private readonly Func<ICadProduct> getProduct;
        private readonly Func<IDynamicObject, DynamicAttributeId, object> getOfflineValue;

        public AttributeDataConnectorModel(Func<ICadScriptDocument> getScriptDocument, Func<ICadProduct> getProduct,
            Func<IDynamicObject, DynamicAttributeId, object> getOfflineValue)
        {
            this.getScriptDocument = getScriptDocument;
            this.getProduct = getProduct;
            this.getOfflineValue = getOfflineValue;
        }

        /// <summary>
        /// The current recipe, or null.
        /// </summary>
        public ICadScriptDocument ScriptDocument => getScriptDocument?.Invoke();

        /// <summary>
        /// The current product, or null.
        /// </summary>
        public ICadProduct Product => getProduct?.Invoke();

        /// <summary>
        /// The value saved with the document for this object and attribute, or null.
        /// </summary>
        public object GetOfflineValue(IDynamicObject dynamicObject, DynamicAttributeId attributeId)
        {
            return getOfflineValue?.Invoke(dynamicObject, attributeId);
        }
    }
}
