/*
 * Gives a web service layer recipe, run, log and server persistence plus control of the automation
 * daemon, and reports outcomes as EMessagingFailureCode values rather than exceptions for the
 * failures it expects. Each database method builds a fresh format object and
 * CoreDatabaseConnector, hands it a Hashtable filter or a document, and turns a null, empty or
 * false result into a specific failure code. The daemon methods get a remoting proxy over IPC and
 * make the call, temporarily dropping any impersonated identity when the web configuration enables
 * impersonation. The only state the class writes beyond its locals is
 * ConnectionManager.ConnectionString, set by the constructor.
 */
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Component.Automation.Implementation.Formats;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging.Formats;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Core.Framework.Toolkits;
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Web.Configuration;

/// <summary>
/// Result codes shared by the service methods; values are plain integers, so moving or inserting a
/// member renumbers every later code.
/// </summary>
public enum EMessagingFailureCode
{
    None,
    Stale,
    ProcessDoesNotExist,
    LicenseFailure,
    FormatNotFound,
    ConnectorNotFound,
    OtherFailure,
    RecipeCannotBeRetrievedFromDatabase,
    RecipeIsNotValid,
    RecipeContainsNoOrMoreThanOneImportAction,
    RecipeContainsNoOrMoreThanOneExportAction,
    RecipeImportCommandModificationError,
    RecipeExportCommandModificationError,
    RecipeIsMissingTheSpecifiedConnector,
    RecipeConnectorModificationError,
    RecipeCannotBeSaved,
    /// <summary>
    /// The explicit 17 leaves value 16 with no member; from here RecipeReplacementsNotReplaced ends
    /// at 26.
    /// </summary>
    AutomationProcessPathCannotBeObtained = 17,
    AutomationProcessCannotBeStarted,
    RecipeWithSameNameAlreadyExists,
    RecipeCannotBeDeleted,
    FormatOptionNotFound,
    RunCannotBeSaved,
    RunWithSameIdAlreadyExists,
    RunCannotBeRetrievedFromDatabase,
    ServerCannotBeRetrievedFromDatabase,
    RecipeReplacementsNotReplaced,

    // The names the web API (CoreServiceAPI) and the SOAP services (AutomationServiceInterface) use: the same codes where they mean
    // the same, new codes after the fixed ones otherwise.
    NoError = None,
    /// <summary>
    /// Aliases share a value with an earlier member, so Enum.ToString and serializers may report
    /// either name for the same number.
    /// </summary>
    NO_FAILURE = None,
    SuccessMessage = None,
    GENERIC = OtherFailure,
    FORMAT_NOT_FOUND = FormatNotFound,
    DataConnectorNotFound = ConnectorNotFound,
    InvalidRecipe = RecipeIsNotValid,
    RecipeNotFound = RecipeCannotBeRetrievedFromDatabase,
    RECIPE_NOT_RETRIEVED = RecipeCannotBeRetrievedFromDatabase,
    RECIPE_NOT_SAVED = RecipeCannotBeSaved,
    RECIPE_NOT_DELETED = RecipeCannotBeDeleted,
    DUPLICATE_RECIPE_NAME = RecipeWithSameNameAlreadyExists,
    RUN_NOT_SAVED = RunCannotBeSaved,
    PROCESS_NOT_FOUND = ProcessDoesNotExist,
    /// <summary>
    /// Starts the new codes after the last fixed one, so this is 27 and
    /// TransformMappingRefFindFailed below is 38.
    /// </summary>
    PROCESS_KILL_ATTEMPT_FAILURE = RecipeReplacementsNotReplaced + 1,
    InvalidInput,
    InputParameterNotSet,
    InputFileNotFound,
    INSUFFICIENT_CONTENT,
    SaveFileFailure,
    ProcessInputFailure,
    EditRecipeFailure,
    ModifyRecipeFailure,
    ModifyExportFailure,
    ModifyMiscOutputsFailure,
    TransformMappingRefFindFailed,
}

namespace Selmevex.Core.Component.WebService.Implementation.Connectors
{
    public class AutomationService
    {
        public AutomationService(string dbConnectionString)
        {
            // A null or empty argument leaves whatever connection string ConnectionManager already
            // holds.
            if (!string.IsNullOrEmpty(dbConnectionString))
            {
                ConnectionManager.ConnectionString = dbConnectionString;
            }
        }

        /// <summary>
        /// The recipe is passed by ref, but this method never reassigns it.
        /// </summary>
        public EMessagingFailureCode SaveRecipe(ref Recipe recipeToSave)
        {
            var format = new CoreRecipeFormat();

            // The connector is created inside the try, so a SqlException thrown while building it
            // is also mapped to a failure code; other exception types propagate to the caller.
            try
            {
                var databaseConnector = new CoreDatabaseConnector();

                return format.SaveDocument(recipeToSave, databaseConnector) ? EMessagingFailureCode.None : EMessagingFailureCode.RecipeCannotBeSaved;
            }
            catch (SqlException sqle)
            {
                // SQL error number 2627 is reported as a duplicate recipe name; every other
                // SqlException becomes RecipeCannotBeSaved.
                return sqle.Number == 2627 ? EMessagingFailureCode.RecipeWithSameNameAlreadyExists : EMessagingFailureCode.RecipeCannotBeSaved;
            }
        }

        /// <summary>
        /// Reads the impersonate flag of the identity section in the application's root web.config.
        /// </summary>
        private static bool IsImpersonated()
        {
            try
            {
                var identity = (IdentitySection)WebConfigurationManager.OpenWebConfiguration("~/").GetSection("system.web/identity");

                return identity != null && identity.Impersonate;
            }
            catch
            {
                return false;
            }
        }

        public void StartAutomationProcess(IToolInputArgs processArgs)
        {
            // Activator.GetObject only builds a proxy; no connection is made until a method is
            // called on it.
            var dispatcher = (IRemoteProcessStart)Activator.GetObject(typeof(IRemoteProcessStart), @"ipc://SelmevexCoreDaemon/CoreMessage");

            WindowsImpersonationContext impersonation = null;

            if (IsImpersonated())
            {
                // Impersonating the zero token reverts the thread to the process identity for the
                // daemon call.
                impersonation = WindowsIdentity.Impersonate(IntPtr.Zero);
            }

            try
            {
                dispatcher.StartProcess(processArgs);
            }
            finally
            {
                if (impersonation != null)
                {
                    impersonation.Undo();
                }
            }
        }

        public EMessagingFailureCode GetRecipeById(Guid recipeId, out Recipe recipe)
        {
            return GetRecipeByFilter(out recipe,
                                     new Hashtable
                                     {
                                         { FilterHashKeys.Recipe_Id, recipeId }
                                     });
        }

        public EMessagingFailureCode GetRecipeByName(string recipeName, out Recipe recipe)
        {
            return GetRecipeByFilter(out recipe,
                                     new Hashtable
                                     {
                                         { FilterHashKeys.Recipe_Name, recipeName }
                                     });
        }

        /// <summary>
        /// The out value is cleared first so it is defined before RetrieveDocument runs; a returned
        /// object that is not a Recipe throws InvalidCastException.
        /// </summary>
        private static EMessagingFailureCode GetRecipeByFilter(out Recipe recipe,
                                                               Hashtable recipeFilter)
        {
            recipe = null;

            var format = new CoreRecipeFormat();
            var databaseConnector = new CoreDatabaseConnector();

            recipe = (Recipe)format.RetrieveDocument(recipeFilter, databaseConnector);
            // A filter that matches nothing yields null, reported as
            // RecipeCannotBeRetrievedFromDatabase.
            if (recipe == null)
            {
                return EMessagingFailureCode.RecipeCannotBeRetrievedFromDatabase;
            }

            return EMessagingFailureCode.None;
        }

        public EMessagingFailureCode DeleteRecipe(Recipe recipeToDelete)
        {
            var format = new CoreRecipeFormat();
            var databaseConnector = new CoreDatabaseConnector();

            return format.DeleteDocument(recipeToDelete, databaseConnector) ?
                EMessagingFailureCode.None :
                EMessagingFailureCode.RecipeCannotBeDeleted;
        }

        public EMessagingFailureCode SaveRun(ref Run runToSave)
        {
            var format = new CoreRunFormat();

            try
            {
                var databaseConnector = new CoreDatabaseConnector();

                return format.SaveDocument(runToSave, databaseConnector) ? EMessagingFailureCode.None : EMessagingFailureCode.RunCannotBeSaved;
            }
            catch (SqlException sqle)
            {
                // Same mapping as SaveRecipe: error 2627 means a run with this id already exists.
                return sqle.Number == 2627 ? EMessagingFailureCode.RunWithSameIdAlreadyExists : EMessagingFailureCode.RunCannotBeSaved;
            }
        }

        public EMessagingFailureCode GetRunById(Guid runId, out Run run)
        {
            run = null;

            var format = new CoreRunFormat();
            var databaseConnector = new CoreDatabaseConnector();
            var runFilter = new Hashtable
                             {
                                 { FilterHashKeys.Run_Id, runId }
                             };

            run = (Run)format.RetrieveDocument(runFilter, databaseConnector);
            if (run == null)
            {
                return EMessagingFailureCode.RunCannotBeRetrievedFromDatabase;
            }

            return EMessagingFailureCode.None;
        }

        public EMessagingFailureCode GetRuns(string runMetaData, string runStatus, out Run[] runs)
        {
            runs = null;

            var format = new CoreRunFormat();
            var databaseConnector = new CoreDatabaseConnector();
            // Both keys are always added, even when the caller passes null for one of them.
            var runFilter = new Hashtable
                             {
                                 { FilterHashKeys.Run_Metadata, runMetaData },
                                 { FilterHashKeys.Run_Status, runStatus }
                             };

            var result = format.RetrieveDocuments(runFilter, databaseConnector);
            // Zero matches leave runs null, so an empty result is reported as a failure rather
            // than as an empty array.
            if (result.Count > 0)
            {
                runs = (Run[])result.ToArray(typeof(Run));
            }
            if (runs == null)
            {
                return EMessagingFailureCode.RunCannotBeRetrievedFromDatabase;
            }

            return EMessagingFailureCode.None;
        }

        public EMessagingFailureCode GetLatestRuns(int numberOfRuns, out Run[] runs)
        {
            var format = new CoreRunFormat();
            var databaseConnector = new CoreDatabaseConnector();

            // Always returns None; runs holds exactly what GetLatestRuns returned.
            runs = format.GetLatestRuns(numberOfRuns, databaseConnector);

            return EMessagingFailureCode.None;
        }

        public EMessagingFailureCode KillRun(Guid runId)
        {
            Run run;
            var result = this.GetRunById(runId, out run);
            // A missing run stops here and passes on GetRunById's
            // RunCannotBeRetrievedFromDatabase.
            if (run == null)
            {
                return result;
            }

            var wasKilled = false;

            // Runs not yet executing are marked killed and saved before the daemon is asked, so
            // the stored record already shows killed even if no process exists. The status
            // comparison is case sensitive, and the SaveRun result is ignored.
            if (run.RunStatus == "accepted" || run.RunStatus == "queued")
            {
                run.RunStatus = "killed";
                run.IsDirty = true;
                run.RunFinish = DateTime.Now;
                this.SaveRun(ref run);

                wasKilled = true;
            }

            var dispatcher = (IRemoteProcessStart)Activator.GetObject(typeof(IRemoteProcessStart), @"ipc://SelmevexCoreDaemon/CoreMessage");

            bool killed;

            WindowsImpersonationContext  impersonation = null;

            if (IsImpersonated())
            {
                impersonation = WindowsIdentity.Impersonate(IntPtr.Zero);
            }
            try
            {
                killed = dispatcher.KillProcess(runId);
            }
            finally
            {
                if (impersonation != null)
                {
                    impersonation.Undo();
                }
            }

            // The daemon reports a process was stopped, so the run is stamped killed with the
            // current local time.
            if (killed)
            {
                run.RunStatus = "killed";
                run.IsDirty = true;
                run.RunFinish = DateTime.Now;
                this.SaveRun(ref run);

                return EMessagingFailureCode.None;
            }

            // For example, a run in any status other than accepted or queued with no live process
            // ends here as ProcessDoesNotExist.
            if (!wasKilled)
            {
                return EMessagingFailureCode.ProcessDoesNotExist;
            }

            // A queued run with no process reaches this point. The record is read again so the
            // result reflects what the earlier save actually stored: killed gives None, anything
            // else gives OtherFailure.
            this.GetRunById(runId, out run);

            if (run.RunStatus == "killed")
            {
                return EMessagingFailureCode.None;
            }

            return EMessagingFailureCode.OtherFailure;
        }

        public bool CheckLicense()
        {
            var dispatcher = (IRemoteProcessStart)Activator.GetObject(typeof(IRemoteProcessStart), @"ipc://SelmevexCoreDaemon/CoreMessage");

            WindowsImpersonationContext  impersonation = null;

            if (IsImpersonated())
            {
                impersonation = WindowsIdentity.Impersonate(IntPtr.Zero);
            }
            try
            {
                // Returns the daemon's answer directly; remoting or connection errors propagate to
                // the caller.
                return dispatcher.IsLicensed();
            }
            finally
            {
                if (impersonation != null)
                {
                    impersonation.Undo();
                }
            }
        }

        public Selmevex.Core.Framework.Logging.Documents.LogEntry[] GetLogByRunId(Guid runId)
        {
            var format = new CoreLogEntryFormat();
            var dbConnector = new CoreDatabaseConnector();

            var logFilter = new Hashtable
            {
                { FilterHashKeys.LogEntry_Run_Id, runId }
            };

            // Unlike GetRuns, no matches produce an empty array here, and an element that is not a
            // LogEntry makes Cast throw InvalidCastException.
            var logEntries = format.RetrieveDocuments(logFilter, dbConnector);

            return logEntries.Cast<Selmevex.Core.Framework.Logging.Documents.LogEntry>().ToArray();
        }

        public EMessagingFailureCode GetServers(out Server[] servers)
        {
            servers = null;

            var serverFormat = new CoreServerFormat();
            var dataConnector = new CoreDatabaseConnector();
            // An empty Hashtable is passed, so no filter criteria are given.
            var result = serverFormat.RetrieveDocuments(new Hashtable(), dataConnector);

            // As in GetRuns, zero rows leave servers null and return
            // ServerCannotBeRetrievedFromDatabase.
            if (result.Count > 0)
            {
                servers = (Server[])result.ToArray(typeof(Server));
            }

            if (servers == null)
            {
                return EMessagingFailureCode.ServerCannotBeRetrievedFromDatabase;
            }

            return EMessagingFailureCode.None;
        }
    }
}
