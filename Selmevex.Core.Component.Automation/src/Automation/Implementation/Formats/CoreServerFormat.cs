/*
 * Saves, lists and deletes Server rows through a new CoreServerDataContext for each call. Each
 * public operation first checks that the connector is a database connector with a non-blank
 * connection string, and save and delete also check that the document is a Server; failures raise
 * ArgumentException. Saving stamps LastUpdated and upserts by Id or host name, and listing returns
 * only servers saved in the last 24 hours, so machines whose updater has stopped drop out.
 */
using System;
using System.Collections;
using System.Linq;

using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Logging;

namespace Selmevex.Core.Component.Automation.Implementation.Formats
{
    public sealed class CoreServerFormat : CoreFormat
    {
        public override FormatId Id
        {
            get { return new FormatId(new Guid("1BC06E51-5279-4fba-AB63-4858EE031450"), "CoreServerFormat"); }
        }

        public override string GetPopularName()
        {
            return "CoreServerFormat";
        }

        public override uint GetFormatGroupType()
        {
            return (uint)FormatGroupType.CoreAutomationDocument;
        }

        private Server ValidateDocument(object document)
        {
            Server server = document as Server;
            if (server == null)
            {
                throw new ArgumentException("Can only use Server documents with CoreServerFormat.", "document");
            }
            return server;
        }

        private string ValidateDataConnector(IDataConnector dataConnector)
        {
            var dbConnector = dataConnector as IDatabaseConnector;
            // Any other connector type is rejected here, before its connection string is read.
            if (! (dataConnector is IDatabaseConnector))
            {
                throw new ArgumentException("CoreServerFormat is only supported on database", "dataConnector");
            }

            string connectionString = dbConnector.ConnectionString;
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("A valid connection string couldnot be obtained", "dataConnector");
            }

            return connectionString;
        }

        public override bool SaveDocument(object document, IDataConnector dataConnector, ProgressTracker progressTracker)
        {
            var server = ValidateDocument(document);
            var oracleConnectionString = ValidateDataConnector(dataConnector);

            // The stamp is written to the caller's object, so the Server passed in also carries
            // the new LastUpdated.
            server.LastUpdated = DateTime.Now;

            using (var context = new CoreServerDataContext(oracleConnectionString))
            {
                var servers = from s in context.Servers
                              select s;
                // A row matches on the same Id or on the same host name in any letter case.
                var existing = servers.SingleOrDefault(s => (s.Id == server.Id || s.HostName.ToLower() == server.HostName.ToLower()));
                if (existing == null)
                {
                    context.Servers.InsertOnSubmit(server);
                }
                else
                {
                    // A host-name match under another Id cannot be updated in place because Id is
                    // the primary key, so the old row is deleted and the passed Server inserted in
                    // the same submit. Example: a stored row with Id A for host build01 and an
                    // incoming Id B for BUILD01 leave one row, with Id B.
                    if (existing.Id.CompareTo(server.Id) != 0)
                    {
                        context.Servers.InsertOnSubmit(server);
                        context.Servers.DeleteOnSubmit(existing);
                    }
                    else
                    {
                        // Same Id: only the timestamp and host name are copied; assigning a
                        // differently cased name also re-derives AutomationUri on the stored row.
                        existing.LastUpdated = server.LastUpdated;
                        existing.HostName = server.HostName;
                    }
                }

                context.SubmitChanges();
            }
            return true;
        }

        public override ArrayList RetrieveDocuments(Hashtable filters, IDataConnector dataConnector)
        {
            string oracleConnectionString = ValidateDataConnector(dataConnector);

            var completeList = new ArrayList();
            // Uses local time like the stamp in SaveDocument; with the updater saving every two
            // hours, a running server stays in this list.
            var oneDayBefore = DateTime.Now.Subtract(TimeSpan.FromHours(24));
            using (var context = new CoreServerDataContext(oracleConnectionString))
            {
                var servers = from s in context.Servers
                              select s;
                //Only recently updated servers
                var results = servers.Where(s => s.LastUpdated > oneDayBefore).ToList();
                completeList.AddRange(results);
            }

            return completeList;
        }

        public override bool DeleteDocument(IDocument document, IDataConnector dataConnector)
        {
            var server = ValidateDocument(document);
            var oracleConnectionString = ValidateDataConnector(dataConnector);

            using (var context = new CoreServerDataContext(oracleConnectionString))
            {
                var servers = from s in context.Servers
                              select s;
                // Matches on Id alone, unlike SaveDocument's host-name fallback; a missing row
                // throws instead of returning false.
                var existing = servers.Where(s => (s.Id == server.Id)).SingleOrDefault();
                if (existing == null)
                {
                    throw new ArgumentException("Server is not present in the database", "document");
                }

                context.Servers.DeleteOnSubmit(existing);
                context.SubmitChanges();
            }
            return true;
        }

        public sealed override int ReadBit
        {
            get { return 0; }
        }

        public sealed override int WriteBit
        {
            get { return 0; }
        }
    }
}
