using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A list of queries (recipe or view queries) of the queries panel.</summary>
    public interface IQueryListView
    {
        QueryViewModel ViewModel { get; set; }
    }
}
