using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Selmevex.Core.Component.Automation.Implementation.Documents
{
    public partial class ConnectionManager
    {
        private static readonly Regex ConnectionType = new Regex(@"(?:^|;)\s*Connection Type\s*=\s*([^;]+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// A new, closed connection of the provider the connection string names with
        /// "Connection Type=Namespace.Type, Assembly" (an ADO.NET connection type taking the whole
        /// string), or of SQL Server when it names none.
        /// </summary>
        public static DbConnection CreateConnection(string connectionString)
        {
            Match named = ConnectionType.Match(connectionString ?? string.Empty);
            if (!named.Success)
            {
                return new SqlConnection(connectionString);
            }
            Type type = Type.GetType(named.Groups[1].Value.Trim(), true);
            return (DbConnection)Activator.CreateInstance(type, connectionString);
        }
    }
}
