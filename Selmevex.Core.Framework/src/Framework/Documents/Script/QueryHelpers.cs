using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script
{
    /// <summary>
    /// Keeps the product's list of queries in step with the queries of the recipe.
    /// </summary>
    public static class QueryHelpers
    {
        /// <summary>
        /// Replaces the product's query list with one entry per recipe query, in recipe order.
        /// Nothing happens without a product.
        /// </summary>
        public static void CopyQueryInfoToCadDocument(IEnumerable<IQueryCmdArgs> queries, ICadProduct product)
        {
            if (product == null)
            {
                return;
            }

            var queryInfos = (queries ?? Enumerable.Empty<IQueryCmdArgs>())
                .Select(q => new QueryInfo(q.ActionId, q.Name, q.Category, q.Query))
                .ToList();
            product.ReplaceQueryInfo(queryInfos);
        }
    }
}
