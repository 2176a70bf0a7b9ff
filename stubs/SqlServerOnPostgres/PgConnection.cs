// Stands in for SQL Server, which cannot be had here: a connection to PostgreSQL (through Npgsql) that
// the automation database code (ConnectionManager, LINQ to SQL's CoreServerDataContext) opens when its
// connection string names it with "Connection Type=SqlServerOnPostgres.PgConnection, SqlServerOnPostgres".
// Its commands bridge the SQL Server dialect of that code (SqlDialect) and its duplicate-key error number
// (SqlErrors); the rest of the connection string goes to Npgsql as it is.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// A PostgreSQL connection that speaks the SQL Server dialect of its callers.
    /// </summary>
    public sealed class PgConnection : DbConnection
    {
        private static readonly Regex OwnKey = new Regex(@"(?:^|;)\s*Connection Type\s*=[^;]*", RegexOptions.IgnoreCase);

        private string connectionString = string.Empty;

        public PgConnection() : this(string.Empty)
        {
        }

        public PgConnection(string connectionString)
        {
            Inner = new NpgsqlConnection();
            ConnectionString = connectionString;
        }

        internal NpgsqlConnection Inner { get; }

        /// <summary>
        /// The whole string, "Connection Type" included; Npgsql gets it without that key.
        /// </summary>
        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? string.Empty;
                Inner.ConnectionString = OwnKey.Replace(connectionString, string.Empty).Trim(';', ' ');
            }
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        /// <summary>
        /// A SQL Server 2008 version, from which LINQ to SQL picks the dialect SqlDialect translates.
        /// </summary>
        public override string ServerVersion => "10.50.1600";

        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName)
        {
            Inner.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            Inner.Open();
        }

        public override void Close()
        {
            Inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new PgTransaction(this, Inner.BeginTransaction(isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new PgCommand(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
