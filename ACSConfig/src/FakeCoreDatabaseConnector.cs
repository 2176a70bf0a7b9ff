/*
 * Imitates a database connector without any database. Query and NonQuery print a short preview of
 * the SQL and the parameter count, then return fixed results. Query returns one row holding a
 * collation name in column 0, and NonQuery reports 0 rows. Every stream, file, connection string
 * and connector type member throws NotSupportedException, so any code path using them fails.
 */
using Selmevex.Core.Framework.Connectors;
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace ACSConfig
{
    class FakeCoreDatabaseConnector : IDatabaseConnector
    {
        public ArrayList Query(string sql, Hashtable parameters)
        {
            // Math.Min keeps Substring in range for short SQL: a 12-character statement prints in
            // full, a 300-character one only its first 40. Line breaks become spaces so each call
            // prints on one line.
            Console.Out.WriteLine($"Query:  sql='{sql.Substring(0,Math.Min(sql.Length,40)).Replace('\r',' ').Replace('\n',' ')}...' parameterCount='{parameters.Count}'");

            // One row, as a Hashtable keyed by column index 0.
            return new ArrayList { new Hashtable { { 0, "SQL_Latin1_General_CP1_CI_AS" } } };
        }

        public int NonQuery(string sql, Hashtable parameters)
        {
            Console.Out.WriteLine($"NonQuery:  sql='{sql.Substring(0, Math.Min(sql.Length, 40)).Replace('\r', ' ').Replace('\n', ' ')}...' parameterCount='{parameters.Count}'");

            return 0;
        }

        public DataConnectorType GetDataConnectorType()
        {
            throw new NotSupportedException();
        }

        public Stream DataStream
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public string FilePath
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public bool OpenWriteStream()
        {
            throw new NotSupportedException();
        }

        public bool ReadStream()
        {
            throw new NotSupportedException();
        }

        public void CloseStream()
        {
            throw new NotSupportedException();
        }

        public string ConnectionString
        {
            get
            {
                throw new NotSupportedException();
            }
        }
    }
}
