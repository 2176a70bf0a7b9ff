/*
 * Runs parameterized SQL over connections from ConnectionManager.Session and exposes the shared
 * connection string to formats that check it. Query and NonQuery follow the same path: get an
 * opened connection, build a command, add one parameter per hashtable entry, execute, then dispose
 * the command and connection through using blocks. Query copies each row into a hashtable keyed by
 * column position, and NonQuery returns the affected-row count.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;

using Selmevex.Core.Framework.Connectors;

namespace Selmevex.Core.Component.Automation.Implementation.Documents
{
    public class CoreDatabaseConnector : IDatabaseConnector
    {
        /// <summary>
        /// Neither Query nor NonQuery calls Open, so an override must return a connection that is
        /// already open; the caller's using block disposes it after one command.
        /// </summary>
        protected virtual IDbConnection CreateConnection()
        {
            return ConnectionManager.Session;
        }

        /// <summary>
        /// Returns an empty list when no rows come back; a null parameters table throws when its
        /// Keys are enumerated.
        /// </summary>
        public ArrayList Query(string sql, Hashtable parameters)
        {
            var completeList = new ArrayList();
            using (var cnn = CreateConnection())
            {              
                using (var cmd = CreateCommand(sql, cnn))
                {
                    foreach (string key in parameters.Keys)
                    {
                        var value = parameters[key];
                        // Null values are sent as DBNull, so every placeholder in the SQL still
                        // gets a parameter.
                        {
                            var parameter = cmd.CreateParameter();
                            parameter.ParameterName = key;
                            parameter.Value = value ?? DBNull.Value;
                            cmd.Parameters.Add(parameter);
                        }
                    }
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var fieldCount = reader.FieldCount;
                            var row = new Hashtable();
                            // Rows are keyed by column ordinal, not by name: for SELECT Name, Age
                            // a row is {0: name, 1: age}, and database nulls arrive as
                            // DBNull.Value.
                            for (int index = 0; index < fieldCount; ++index)
                            {
                                row.Add(index, reader.GetValue(index)); 
                            }
                            completeList.Add(row);
                        }
                    }
                }
            }
            return completeList;
        }

        private IDbCommand CreateCommand(string sql, IDbConnection connection)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        public int NonQuery(string sql, Hashtable parameters)
        {
            int numRows;
            using (var cnn = CreateConnection())
            {
                using (var cmd = CreateCommand(sql, cnn))
                {
                    foreach (string key in parameters.Keys)
                    {
                        var value = parameters[key];
                        var parameter = cmd.CreateParameter();
                        parameter.ParameterName = key;
                        // An XmlDocument is sent as its InnerXml string with DbType.Xml; any other
                        // value is passed through as it is, with null mapped to DBNull.
                        var valueAsXml = value as XmlDocument;
                        if (valueAsXml != null)
                        {
                            parameter.DbType = DbType.Xml;
                            parameter.Value = valueAsXml.InnerXml;
                        }
                        else
                        {
                            parameter.Value = value ?? DBNull.Value;
                        }
                        cmd.Parameters.Add(parameter);
                    }
                    // The count is the provider's affected-row figure for the statement.
                    numRows = cmd.ExecuteNonQuery();
                }
            }
            return numRows;
        }

        public string ConnectionString
        {
            // Reads ConnectionManager's static string on each call, so a change there is seen by
            // every connector; CoreServerFormat rejects it while it is blank.
            get { return ConnectionManager.ConnectionString; }
        }
        
        public DataConnectorType GetDataConnectorType()
        {
            return DataConnectorType.Database;
        }

        #region Storage

        public Stream DataStream
        {
            get { throw new NotImplementedException(); }
        }

        public string FilePath
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public bool OpenWriteStream()
        {
            throw new NotImplementedException();
        }

        public bool ReadStream()
        {
            throw new NotImplementedException();
        }

        public void CloseStream()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
