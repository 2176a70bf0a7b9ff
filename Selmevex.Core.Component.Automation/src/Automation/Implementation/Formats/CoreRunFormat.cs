/*
 * Stores and loads Run documents in the runs table through an IDatabaseConnector. One shared
 * column list ensures every select returns the twelve columns in the order the row readers index
 * them. SaveDocument inserts new runs and updates dirty persisted ones, then marks the run clean
 * and persisted; every reader produces runs marked the same way. RetrieveDocuments builds its
 * WHERE clause from GUID, GUID-list, metadata and status filters, GetLatestRuns returns the newest
 * runs by start time, and deletion needs only the document's id.
 */
namespace Selmevex.Core.Component.Automation.Implementation.Formats
{
   using System;
   using System.Collections;
   using System.Globalization;
   using System.Linq;
   using Selmevex.Core.Component.Automation.Implementation.Documents;
   using Selmevex.Core.Framework.Documents;
   using Selmevex.Core.Framework.Connectors;
   using Selmevex.Core.Framework.Formats;

   public class CoreRunFormat : CoreFormat
   {
      /// <summary>
      /// CreateRunFromHash and RetrieveDocument read positions 0 to 11 in this order. Adding,
      /// removing or reordering a column here means changing those readers too.
      /// </summary>
      private const string RunsFields =
         "run_pk, server_name, run_status, run_queued_time, run_start, run_finish, recipe_fk, recipe_name, delete_recipe, delete_cadfile, run_metadata, run_priority";

      private const string SqlSelectRuns =
         "select " + RunsFields + " from runs";

      /// <summary>
      /// Uses LIKE matching; RetrieveDocuments wraps the metadata value in % wildcards so it
      /// matches anywhere in run_metadata.
      /// </summary>
      private const string SqlSelectRunsByMetadataAndStatus =
         SqlSelectRuns + " where run_metadata like @run_metadata";

      private const string SqlSelectLatestRuns =
         "select top(@num_records) " + RunsFields + " from runs order by run_start desc";

      private const string SqlInsertRun =
         "insert into runs ("+ RunsFields + ") " +
         "values (@run_pk, @server_name, @run_status, @run_queued_time, @run_start, @run_finish, @recipe_fk, @recipe_name, @delete_recipe, @delete_cadfile, @run_metadata, @run_priority)";

      /// <summary>
      /// run_queued_time is absent from the SET list, so the queued time written at insert stays
      /// fixed across later saves.
      /// </summary>
      private const string SqlUpdateRun =
         "update runs set server_name=@server_name, run_status=@run_status, run_start=@run_start, run_finish=@run_finish, recipe_fk=@recipe_fk, recipe_name=@recipe_name, " +
         "delete_recipe=@delete_recipe, delete_cadfile=@delete_cadfile, run_metadata=@run_metadata, run_priority=@run_priority " +
         "where run_pk = @run_pk";

      private const string SqlDeleteRun =
         "delete from runs where run_pk = @run_pk";

      public CoreRunFormat()
      {
      }

      public override FormatId Id => new FormatId(new Guid("12448DA9-7BD1-46be-BC93-EE023600D4D3"), "CoreRunFormat");

      public override string GetPopularName()
      {
         return "CoreRunFormat";
      }

      public override uint GetFormatGroupType()
      {
         return 2;
      }

      public override bool SaveDocument(
         object document,
         IDataConnector dataConnector,
         ProgressTracker progressTracker)
      {
         int result = 0;
         bool doSave = true;
         Run run = document as Run;
         if (run != null)
         {
            if (dataConnector.GetDataConnectorType() == DataConnectorType.Database)
            {
               // These names must match the placeholders in SqlInsertRun and SqlUpdateRun; the
               // update leaves @run_queued_time unused.
               Hashtable Hashtable = new Hashtable()
                                         {
                                             { "@run_pk", run.Id },
                                             { "@server_name", run.ServerName },
                                             { "@run_status", run.RunStatus },
                                             { "@run_queued_time", run.RunQueuedTimeUTC },
                                             { "@run_start", run.RunStartUTC },
                                             { "@run_finish", run.RunFinishUTC },
                                             { "@recipe_fk", run.RecipeId },
                                             { "@recipe_name", run.RecipeName },
                                             { "@delete_recipe", run.DeleteAutomationFileAfterRun },
                                             { "@delete_cadfile", run.DeleteCadFileAfterRun },
                                             { "@run_metadata", run.RunMetaData },
                                             { "@run_priority", run.RunPriority },
                                         };
               // Inserts when the run is not yet persisted and updates only when it is dirty.
               // Otherwise nothing runs, and doSave makes the method still report success.
               if (!run.IsPersisted)
               {
                  result = ((IDatabaseConnector)dataConnector).NonQuery(SqlInsertRun, Hashtable);
               }
               else
               {
                  if (run.IsDirty)
                  {
                     result = ((IDatabaseConnector)dataConnector).NonQuery(SqlUpdateRun, Hashtable);
                  }
                  else
                  {
                     doSave = false;
                  }
               }

               run.IsDirty = false;
               run.IsPersisted = true;
            }
            else
            {
               throw new NotSupportedException();
            }
         }
         else
         {
            throw new Exception("Can only use Run documents when saving using the Run format.");
         }

         // For example, a clean persisted run returns true without SQL, while an update that
         // matches no row returns false.
         return ((result != 0) || (!doSave));
      }

      /// <summary>
      /// Turns a database NULL into default(T), which is null for string and false for bool, so
      /// those columns may be NULL. Any other value is cast directly and must already be a T.
      /// </summary>
      static T SafeGetValue<T>(object databaseValue)
      {
         return (databaseValue != DBNull.Value) ? (T)databaseValue : default(T);
      }

      public override IDocument RetrieveDocument(Hashtable filters, IDataConnector dataConnector)
      {
         Run run = null;

         IDatabaseConnector dbConnector = dataConnector as IDatabaseConnector;
         if (dbConnector != null)
         {
            Hashtable Hashtable = new Hashtable();
            string sql = SqlSelectRuns;
            // Without a GUID filter the select has no WHERE clause, and the first row the database
            // returns becomes the result.
            if (filters[FilterHashKeys.GUID] != null)
            {
               Hashtable.Add("@guid", filters[FilterHashKeys.GUID]);
               sql += " where run_pk = @guid";
            }

            ArrayList rows = dbConnector.Query(sql, Hashtable);
            foreach (Hashtable row in rows)
            {
               // Columns read with a plain cast must not be NULL, since casting DBNull.Value to
               // string, Guid or DateTime throws InvalidCastException.
               run = new Run
                        {
                            Id = (Guid) row[0],
                            ServerName = SafeGetValue<string>(row[1]),
                            RunStatus = (string) row[2],
                            RunQueuedTimeUTC = (DateTime) row[3],
                            RunStartUTC = (DateTime) row[4],
                            RunFinishUTC = (DateTime) row[5],
                            RecipeId = (Guid) row[6],
                            RecipeName = (string) row[7],
                            DeleteAutomationFileAfterRun = SafeGetValue<bool>(row[8]),
                            DeleteCadFileAfterRun = SafeGetValue<bool>(row[9]),
                            RunMetaData = (string) row[10],
                            RunPriority = SafeGetValue<string>(row[11]),
                            IsDirty = false,
                            IsPersisted = true
                        };
               // Only the first row is used; when nothing matched, the method returns null.
               break;
            }
         }
         else
         {
            throw new NotSupportedException();
         }

         return run;
      }

      public override ArrayList RetrieveDocuments(Hashtable filters, IDataConnector dataConnector)
      {
         ArrayList runs = new ArrayList();

         var dbConnector = dataConnector as IDatabaseConnector;
         if (dbConnector != null)
         {
            Hashtable Hashtable = new Hashtable();
            string sql = SqlSelectRuns;
            if (filters[FilterHashKeys.GUID] != null)
            {
               Hashtable.Add("@guid", filters[FilterHashKeys.GUID]);
               sql += " where run_pk = @guid";
            }

            if (filters[FilterHashKeys.GUIDS] != null)
            {
               var ids = (Guid[])filters[FilterHashKeys.GUIDS];
               foreach (var id in ids)
               {
                  // Each id gets a parameter numbered by the current parameter count, joined with
                  // or. With no GUID filter and two ids, the SQL ends "where run_pk = @guid0 or
                  // run_pk = @guid1". If a GUID filter was already added, numbering starts at
                  // @guid1 and the first clause uses or; an empty array adds nothing.
                  sql = string.Format(CultureInfo.InvariantCulture, @"{0} {1} run_pk = @guid{2}", sql, Hashtable.Count == 0 ? "where" : "or", Hashtable.Count);
                  Hashtable.Add(string.Format(CultureInfo.InvariantCulture, @"@guid{0}", Hashtable.Count), id);
               }
            }

            // A metadata filter replaces the SQL built so far with the metadata query, so the
            // final statement filters on metadata and, when given, status only. The status filter
            // does nothing without metadata; for example, metadata "abc" binds "%abc%".
            if (filters[FilterHashKeys.RUN_METADATA] != null)
            {
               sql = SqlSelectRunsByMetadataAndStatus;
               Hashtable.Add("@run_metadata", "%" + filters[FilterHashKeys.RUN_METADATA] + "%");

               if (filters[FilterHashKeys.RUNSTATUS] != null)
               {
                  sql += " and run_status = @runstatus";
                  Hashtable.Add("@runstatus", filters[FilterHashKeys.RUNSTATUS]);
               }
            }

            ArrayList rows = dbConnector.Query(sql, Hashtable);
            foreach (Hashtable hash in rows)
            {
               runs.Add(CreateRunFromHash(hash));
            }
         }
         else
         {
            throw new NotSupportedException();
         }

         return runs;
      }

      /// <summary>
      /// Used by RetrieveDocuments and GetLatestRuns. A run built here is clean and persisted, so
      /// saving it unchanged issues no SQL.
      /// </summary>
      static Run CreateRunFromHash(Hashtable hash)
      {
         return new Run
         {
             Id = (Guid) hash[0],
             ServerName = SafeGetValue<string>(hash[1]),
             RunStatus = (string) hash[2],
             RunQueuedTimeUTC = (DateTime) hash[3],
             RunStartUTC = (DateTime) hash[4],
             RunFinishUTC = (DateTime) hash[5],
             RecipeId = (Guid) hash[6],
             RecipeName = (string) hash[7],
             DeleteAutomationFileAfterRun = SafeGetValue<bool>(hash[8]),
             DeleteCadFileAfterRun = SafeGetValue<bool>(hash[9]),
             RunMetaData = (string) hash[10],
             RunPriority = SafeGetValue<string>(hash[11]),
             IsDirty = false,
             IsPersisted = true
         };
      }

      public Run[] GetLatestRuns(int numberOfRuns, IDataConnector dataConnector)
      {
         var dbConnector = dataConnector as IDatabaseConnector;
         if (dbConnector == null)
         {
            throw new NotSupportedException();
         }

         var parameters = new Hashtable();
         var sql = SqlSelectLatestRuns;
         parameters.Add("@num_records", numberOfRuns);

         return (from Hashtable hash in dbConnector.Query(sql, parameters) 
            select CreateRunFromHash(hash)).ToArray();
      }

      public override bool DeleteDocument(IDocument document, IDataConnector dataConnector)
      {
         int result;

         var dbConnector = dataConnector as IDatabaseConnector;
         if (dbConnector != null)
         {
            // Only the Id from IDatabaseDocument is read, so any database document is accepted,
            // not just a Run. Returns true when at least one row was deleted.
            var dbDoc = document as IDatabaseDocument;
            if (dbDoc != null)
            {
               result = dbConnector.NonQuery(SqlDeleteRun, new Hashtable() { { "@run_pk", dbDoc.Id } });
            }
            else
            {
               throw new Exception("Database operations cannot be run with non IDatabaseDocuments.");
            }
         }
         else
         {
            throw new NotSupportedException();
         }

         return result != 0;
      }

      public sealed override int ReadBit => 0;
      public sealed override int WriteBit => 0;
   }
}
