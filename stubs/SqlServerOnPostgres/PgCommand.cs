// Stands in for SQL Server (see PgConnection): a command whose SQL Server text is translated to PostgreSQL
// when it runs, and whose duplicate-key failures come back as SQL Server's.
using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// A command of a PgConnection. CommandText keeps the caller's text; the translation is sent.
    /// </summary>
    public sealed class PgCommand : DbCommand
    {
        private readonly NpgsqlCommand inner = new NpgsqlCommand();
        private PgConnection connection;
        private PgTransaction transaction;
        private string commandText = string.Empty;

        internal PgCommand(PgConnection connection)
        {
            DbConnection = connection;
        }

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? string.Empty; }
        }

        public override int CommandTimeout
        {
            get { return inner.CommandTimeout; }
            set { inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return inner.CommandType; }
            set { inner.CommandType = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return inner.UpdatedRowSource; }
            set { inner.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                connection = (PgConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set
            {
                transaction = (PgTransaction)value;
                inner.Transaction = transaction?.Inner;
            }
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        /// <summary>
        /// Prepare does nothing in this stub, unlike SqlCommand.Prepare, which prepares the command
        /// on the server; here the translated text is sent unprepared on each run.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return inner.CreateParameter();
        }

        public override int ExecuteNonQuery() => Run(inner.ExecuteNonQuery);

        public override object ExecuteScalar() => Run(inner.ExecuteScalar);

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Run(() => inner.ExecuteReader(behavior));

        /// <summary>
        /// Sends the translation of CommandText; a PostgreSQL error comes back as SQL Server's.
        /// </summary>
        private T Run<T>(Func<T> execute)
        {
            inner.CommandText = SqlDialect.ToPostgres(commandText);
            try
            {
                return execute();
            }
            catch (PostgresException e)
            {
                // Only a unique violation keeps a SQL Server number (2627); any other PostgreSQL
                // error surfaces as number 50000, unlike SqlClient, which reports each error's own
                // number.
                throw SqlErrors.AsSqlServerError(e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
