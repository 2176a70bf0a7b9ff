using System.Collections;

namespace Selmevex.Core.Framework.Connectors
{
    /// <summary>
    /// A data connector to a database: statements with named parameters (the keys of the table,
    /// e.g. "@name").
    /// </summary>
    public interface IDatabaseConnector : IDataConnector
    {
        /// <summary>
        /// The rows a query returns, each a Hashtable keyed by column index.
        /// </summary>
        ArrayList Query(string sql, Hashtable parameters);

        /// <summary>
        /// Runs a statement; the number of rows it affected.
        /// </summary>
        int NonQuery(string sql, Hashtable parameters);

        string ConnectionString { get; }
    }
}
