/*
 * Stores LogEntry documents as rows of the log_entries table and reads them back. SaveDocument
 * inserts an entry once and marks it persisted, so a later save of the same entry writes nothing.
 * RetrieveDocuments builds a single select whose where clause comes from the first filter present
 * and turns each row back into an entry; RetrieveDocument takes the first of those. Save, retrieve
 * and delete all go through Database, which accepts only database connectors.
 */
using System;
using System.Collections;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging.Documents;

namespace Selmevex.Core.Framework.Logging.Formats
{
    /// <summary>
    /// Stores log entries in the log_entries table of the automation database, and reads them back
    /// by id, by ids or by run, oldest first.
    /// </summary>
    public class CoreLogEntryFormat : CoreFormat
    {
        private const string Fields = "log_entry_pk, run_fk, entry_time, level, application, machine_name, topic, message";
        private const string SqlSelect = "select " + Fields + " from log_entries";
        private const string SqlInsert = "insert into log_entries (" + Fields + ") " +
            "values (@log_entry_pk, @run_fk, @entry_time, @level, @application, @machine_name, @topic, @message)";
        private const string SqlDelete = "delete from log_entries where log_entry_pk = @log_entry_pk";

        public override FormatId Id => new FormatId(new Guid("0E7D64C4-94B8-4C5C-9B2E-3C1B5A0F6E21"), "CoreLogEntryFormat");

        public override string GetPopularName()
        {
            return "CoreLogEntryFormat";
        }

        public override uint GetFormatGroupType()
        {
            return (uint)FormatGroupType.CoreAutomationDocument;
        }

        public sealed override int ReadBit => 0;

        public sealed override int WriteBit => 0;

        /// <summary>
        /// Inserts the entry (entries are never changed once written).
        /// </summary>
        public override bool SaveDocument(object document, IDataConnector dataConnector, ProgressTracker progressTracker)
        {
            var entry = document as LogEntry;
            if (entry == null)
            {
                throw new ArgumentException("Can only use LogEntry documents with CoreLogEntryFormat.", "document");
            }
            // An entry that is already stored is not inserted again, and the call still reports
            // success.
            if (entry.IsPersisted)
            {
                return true;
            }

            // An empty RunId is stored as a null run_fk; RetrieveDocuments turns any run_fk that
            // is not a Guid back into Guid.Empty.
            var parameters = new Hashtable
            {
                { "@log_entry_pk", entry.Id },
                { "@run_fk", entry.RunId == Guid.Empty ? null : entry.RunId },
                { "@entry_time", entry.Time },
                { "@level", (int)entry.Level },
                { "@application", entry.Application },
                { "@machine_name", entry.MachineName },
                { "@topic", entry.Topic },
                { "@message", entry.Message }
            };
            // NonQuery returns the number of affected rows, so zero means nothing was inserted.
            // IsDirty is cleared even in that case, while IsPersisted stays false.
            bool saved = Database(dataConnector).NonQuery(SqlInsert, parameters) != 0;
            entry.IsPersisted = saved;
            entry.IsDirty = false;
            return saved;
        }

        public override IDocument RetrieveDocument(Hashtable filters, IDataConnector dataConnector)
        {
            ArrayList entries = RetrieveDocuments(filters, dataConnector);
            return entries.Count > 0 ? (IDocument)entries[0] : null;
        }

        /// <summary>
        /// The entries of the id (GUID), the ids (GUIDS) or the run (LogEntry_Run_Id); every entry
        /// with none of these.
        /// </summary>
        public override ArrayList RetrieveDocuments(Hashtable filters, IDataConnector dataConnector)
        {
            IDatabaseConnector database = Database(dataConnector);
            var parameters = new Hashtable();
            string sql = SqlSelect;
            // Only the first filter that is present applies, checked in the order GUID, GUIDS, run
            // id; with none of them, every entry in the table is returned.
            if (filters[FilterHashKeys.GUID] != null)
            {
                sql += " where log_entry_pk = @guid";
                parameters.Add("@guid", filters[FilterHashKeys.GUID]);
            }
            else if (filters[FilterHashKeys.GUIDS] != null)
            {
                var ids = (Guid[])filters[FilterHashKeys.GUIDS];
                // An empty id list returns no entries at once, because joining no names would give
                // "in ()", which is not valid SQL.
                if (ids.Length == 0)
                {
                    return new ArrayList();
                }
                // Each id gets its own named parameter. For example, three ids give "in (@guid0,
                // @guid1, @guid2)", so no id text is placed in the SQL itself.
                var names = new string[ids.Length];
                for (int i = 0; i < ids.Length; i++)
                {
                    names[i] = "@guid" + i;
                    parameters.Add(names[i], ids[i]);
                }
                sql += " where log_entry_pk in (" + string.Join(", ", names) + ")";
            }
            else if (filters[FilterHashKeys.LogEntry_Run_Id] != null)
            {
                sql += " where run_fk = @run_fk";
                parameters.Add("@run_fk", filters[FilterHashKeys.LogEntry_Run_Id]);
            }
            // Rows come back oldest first whatever the filter.
            sql += " order by entry_time";

            var entries = new ArrayList();
            foreach (Hashtable row in database.Query(sql, parameters))
            {
                // Row values are read by position, so the indexes must follow the column order in
                // Fields: row[0] is log_entry_pk through row[7], which is message.
                entries.Add(new LogEntry
                {
                    Id = (Guid)row[0],
                    RunId = row[1] is Guid runId ? runId : Guid.Empty,
                    Time = (DateTime)row[2],
                    Level = (LoggingLevel)(int)row[3],
                    Application = row[4] as string,
                    MachineName = row[5] as string,
                    Topic = row[6] as string,
                    Message = row[7] as string,
                    IsDirty = false,
                    IsPersisted = true
                });
            }
            return entries;
        }

        public override bool DeleteDocument(IDocument document, IDataConnector dataConnector)
        {
            var entry = document as LogEntry;
            if (entry == null)
            {
                throw new ArgumentException("Can only use LogEntry documents with CoreLogEntryFormat.", "document");
            }
            // Deletes by the entry's id alone; true means at least one row was removed.
            return Database(dataConnector).NonQuery(SqlDelete, new Hashtable { { "@log_entry_pk", entry.Id } }) != 0;
        }

        /// <summary>
        /// Any connector that is not an IDatabaseConnector makes every operation of this format
        /// throw NotSupportedException.
        /// </summary>
        private static IDatabaseConnector Database(IDataConnector dataConnector)
        {
            var database = dataConnector as IDatabaseConnector;
            if (database == null)
            {
                throw new NotSupportedException("Log entries are kept in a database.");
            }
            return database;
        }
    }
}
