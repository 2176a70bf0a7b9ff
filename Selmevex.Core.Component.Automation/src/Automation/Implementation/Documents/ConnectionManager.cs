/*
 * Holds the process-wide connection string and hands out connections; each read of Session creates
 * and opens a new connection, which the caller must dispose.
 */
using System.Data;
using System.Data.SqlClient;

namespace Selmevex.Core.Component.Automation.Implementation.Documents
{
    public partial class ConnectionManager
    {
        private ConnectionManager() { }

        public static IDbConnection Session
        {
            get
            {
                IDbConnection conn = CreateConnection(ConnectionString);
                conn.Open();
                return conn;
            }
        }

        public static string ConnectionString { get; set; } = "";
    }
}
