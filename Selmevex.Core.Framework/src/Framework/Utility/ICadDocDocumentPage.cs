using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// One page image of an imported document.
    /// </summary>
    public interface ICadDocDocumentPage : ICadEntity, IDynamicObjectWithHierarchy
    {
        ICadDocDocument ContainingDocument { get; set; }

        byte[] PageImageData { get; }

        int PageNumber { get; }
    }
}
