// Stands in for SQL Server (see PgConnection): PostgreSQL's errors as the SqlException numbers its callers
// test.
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Npgsql;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// Turns a PostgreSQL error into a SqlException: a unique violation (23505) gets SQL Server's number
    /// for a violated unique constraint, 2627; other errors keep their message under number 50000.
    /// </summary>
    internal static class SqlErrors
    {
        private const string UniqueViolation = "23505";

        internal static Exception AsSqlServerError(PostgresException e)
        {
            int number = e.SqlState == UniqueViolation ? 2627 : 50000;

            // SqlException and SqlError have no public constructors; they are made as SqlClient makes them.
            Type errorType = typeof(SqlError);
            ConstructorInfo errorCtor = errorType.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(c => c.GetParameters().Length == 8);
            object error = errorCtor.Invoke(new object[] { number, (byte)0, (byte)14, e.Source ?? string.Empty, e.Message, string.Empty, 0, e });

            var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
            typeof(SqlErrorCollection).GetMethod("Add", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(errors, new[] { error });

            MethodInfo create = typeof(SqlException).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                .First(m => m.Name == "CreateException" && m.GetParameters().Length == 2);
            return (Exception)create.Invoke(null, new object[] { errors, "10.50.1600" });
        }
    }
}
