// Stands in for SQL Server (see PgConnection): a PostgreSQL transaction handed to callers as their own.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// A transaction of a PgConnection.
    /// </summary>
    public sealed class PgTransaction : DbTransaction
    {
        private readonly PgConnection connection;

        internal PgTransaction(PgConnection connection, NpgsqlTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal NpgsqlTransaction Inner { get; }

        protected override DbConnection DbConnection => connection;

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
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
