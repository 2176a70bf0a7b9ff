/*
 * Gives the find panel's view model, which can also be replaced.
 */
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The find panel.</summary>
    public interface IFindView
    {
        FindViewModel ViewModel { get; set; }
    }
}
