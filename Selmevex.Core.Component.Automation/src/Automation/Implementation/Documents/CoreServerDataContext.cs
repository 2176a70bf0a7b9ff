/*
 * LINQ to SQL context over the servers table, with Server rows reached through Servers. The shared
 * static AttributeMappingSource reads the Table and Column attributes on Server. The single-string
 * constructor, which CoreServerFormat uses, turns the string into a connection through
 * ConnectionManager.CreateConnection before handing it to DataContext.
 */
using System.Data.Linq.Mapping;
using System.Data.Linq;
using System.Data.Common;
using System.Data;
using System.Data.SqlClient;

namespace Selmevex.Core.Component.Automation.Implementation.Documents
{
    [Database(Name = "coreservernew")]
    public class CoreServerDataContext : System.Data.Linq.DataContext
    {
        private static MappingSource mappingSource = new AttributeMappingSource();

        public CoreServerDataContext(string connection) : base(ConnectionManager.CreateConnection(connection), mappingSource)
        {
        }
        public CoreServerDataContext(IDbConnection connection) : base(connection, mappingSource)
        {
        }

        public CoreServerDataContext(string connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }
        public CoreServerDataContext(IDbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
        {
        }

        public Table<Server> Servers
        {
            get { return this.GetTable<Server>(); }
        }
    }
}
