using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The product's copy of one recipe query: its action id, name, category and expression.
    /// </summary>
    [Serializable]
    public class QueryInfo
    {
        public QueryInfo(int id, string name, QueryCategory category, QueryExpression queryExpression)
        {
            Id = id;
            Name = name;
            Category = category;
            QueryExpression = queryExpression;
        }

        /// <summary>
        /// The action id of the query command argument.
        /// </summary>
        public int Id { get; }

        public string Name { get; }

        public QueryCategory Category { get; }

        public QueryExpression QueryExpression { get; }
    }
}
