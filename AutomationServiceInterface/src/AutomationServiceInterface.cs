/*
 * Exposes automation runs, recipes, logs and servers as SOAP web methods. Each call goes either to
 * a format object reading through a fresh CoreDatabaseConnector, or to an AutomationService built
 * from the "CoreDBConnection" connection string. Retrieval methods put identifiers into a
 * Hashtable of filters and copy the untyped ArrayList results into typed arrays for serialization.
 * Service calls that return an EMessagingFailureCode handle failures in two places: exceptions are
 * caught inside the try, and known codes are turned into faults after it. Static state, set on
 * first construction, holds the wrapper path that GetAutomationProcessExecutablePath returns.
 */
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Component.Automation.Implementation.Formats;
using Selmevex.Core.Component.WebService.Implementation.Connectors;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging.Formats;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.WebService;
using Selmevex.Core.Server.Automation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;

/// <summary>
/// Automation web services API
/// </summary>
[WebService(Namespace = "http://vendor.example/webservices/core")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
[SoapDocumentService(Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
public class AutomationServiceInterface : CoreBaseInterface
{
    /// <summary>
    /// Flag to keep track of whether core is loaded
    /// </summary>
    private static bool initialized = false;
    /// <summary>
    /// Path to the Core Wrapper
    /// </summary>
    private static string coreWrapperPath;

    /// <summary>
    /// Initialize Core
    /// </summary>
    protected override void InitializeCore()
    {
        // The base class initialization runs first, and only then is the wrapper path read from
        // the application settings.
        base.InitializeCore();

        // A missing key yields null here, and GetAutomationProcessExecutablePath then returns that
        // null as is.
        coreWrapperPath = ConfigurationManager.AppSettings["Selmevex.Server.Core.Wrapper.Path"];
    }
    /// <summary>
    /// Base constructor
    /// </summary>
    public AutomationServiceInterface()
    {
        // The flag is static, so only the first instance in the application domain runs
        // InitializeCore; ASMX creates an instance per request, and every later one returns here
        // at once.
        if (initialized)
        {
            return;
        }

        this.InitializeCore();

        // Set only after InitializeCore returns, so if it throws, the next construction tries
        // again.
        initialized = true;        
    }

    private static AutomationService GetAutomationService()
    {
        // The connection string is read on every call rather than cached; if the named entry is
        // absent, the indexer gives null and ToString throws a NullReferenceException.
        string lConnectionString = ConfigurationManager.ConnectionStrings["CoreDBConnection"].ToString();

        // A new service is created for each call, so no service state carries over between web
        // method invocations.
        return new AutomationService(lConnectionString);
    }

    /// <summary>
    /// Deletes the given run
    /// </summary>
    /// <param name="inRunToDelete"></param>
    [WebMethod(Description = "Deletes the given run")]
    public void DeleteRun(Run inRunToDelete)
    {
        CoreRunFormat lCoreRunFormat = new CoreRunFormat();
        IDataConnector lDataConnector = new CoreDatabaseConnector();

        try
        {
            lCoreRunFormat.DeleteDocument(inRunToDelete, lDataConnector);
        }
        catch (Exception e)
        {
            // An empty message is passed, so the details come only from the exception and the
            // GENERIC code.
            ThrowOtherErrorException(String.Empty, e, EMessagingFailureCode.GENERIC);
        }
    }

    /// <summary>
    /// Retrieves the run given its identifier
    /// </summary>
    /// <param name="inRunId"></param>
    /// <returns></returns>
    [WebMethod(Description = "Retrieves the run given its identifier")]
    public Run GetRunById(Guid inRunId)
    {
        CoreRunFormat lCoreRunFormat = new CoreRunFormat();
        IDataConnector lDataConnector = new CoreDatabaseConnector();

        try
        {
            Hashtable lRetrieveFilters = new Hashtable();
            // The ID key marks a single-document lookup; GetRunsByIds uses the IDS key with an
            // array instead.
            lRetrieveFilters.Add(FilterHashKeys.ID, inRunId);

            // The as cast gives null, not an exception, when the retrieved document is missing or
            // is not a Run.
            return lCoreRunFormat.RetrieveDocument(lRetrieveFilters, lDataConnector) as Run;
        }
        catch (Exception e)
        {
            ThrowOtherErrorException(String.Empty, e, EMessagingFailureCode.GENERIC);
        }

        // Reached only if ThrowOtherErrorException returns instead of throwing.
        return null;
    }

    /// <summary>
    /// Retrieves the runs associated with the given identifiers
    /// </summary>
    /// <param name="inRunIds"></param>
    /// <returns></returns>
    [WebMethod(Description = "Retrieves the runs associated with the given identifiers")]
    public Run[] GetRunsByIds(Guid[] inRunIds)
    {
        CoreRunFormat lCoreRunFormat = new CoreRunFormat();
        IDataConnector lDataConnector = new CoreDatabaseConnector();

        try
        {
            Hashtable lRetrieveFilters = new Hashtable();
            lRetrieveFilters.Add(FilterHashKeys.IDS, inRunIds);

            ArrayList lRunsFound = lCoreRunFormat.RetrieveDocuments(lRetrieveFilters, lDataConnector);
            List<Run> lRunList = new List<Run>();

            // The foreach casts each untyped element to Run, so an element of another type raises
            // InvalidCastException, which the catch below reports as a GENERIC fault; an empty
            // result becomes an empty array.
            foreach (Run lRun in lRunsFound)
            {
                lRunList.Add(lRun);
            }

            return lRunList.ToArray();
        }
        catch (Exception e)
        {
            ThrowOtherErrorException(String.Empty, e, EMessagingFailureCode.GENERIC);
        }

        return null;
    }

    /// <summary>
    /// Saves the given run
    /// </summary>
    /// <param name="inRunToSave"></param>
    /// <returns></returns>
    [WebMethod(Description = "Saves the given run")]
    public bool SaveRun(ref Run inRunToSave)
    {
        // Starting at NO_FAILURE means that if the catch below returns without throwing, the
        // switch matches nothing and the method still returns true.
        EMessagingFailureCode lFailureCode = EMessagingFailureCode.NO_FAILURE;

        try
        {
            // Because the parameter is ref, any changes the service makes to the run go back to
            // the caller in the SOAP response.
            lFailureCode = GetAutomationService().SaveRun(ref inRunToSave);
        }
        catch (Exception e)
        {
            ThrowOtherErrorException(e.Message, e, EMessagingFailureCode.GENERIC);
        }

        // Only the two codes listed become faults; any other code, NO_FAILURE included, falls
        // through to return true.
        switch (lFailureCode)
        {
            case EMessagingFailureCode.FORMAT_NOT_FOUND:
                ThrowFormatNotFoundException();
                break;
            case EMessagingFailureCode.RUN_NOT_SAVED:
                ThrowOtherErrorException("Run could not be saved.", null, EMessagingFailureCode.RUN_NOT_SAVED);
                break;
        }

        return true;
    }

    /// <summary>
    /// Starts the automation run
    /// </summary>
    /// <param name="inProcessArgs"></param>
    [WebMethod(Description = "Starts the automation run")]
    public void StartAutomationProcess(ProcessInputArgs inProcessArgs)
    {
        // Created outside the try, so a missing connection string surfaces as an unhandled
        // exception rather than through ThrowOtherErrorException.
        AutomationService lAutomationService = GetAutomationService();
        try
        {
            lAutomationService.StartAutomationProcess(inProcessArgs);
        }
        catch (Exception e)
        {
            // The message includes the request URL and the full exception text, stack trace
            // included; the ?. operator keeps a null Url from raising a second exception inside
            // the catch.
            string lErrorMessage = "Could not start an automation process on : " + Context.Request.Url?.ToString() + " : " + e?.ToString();
            ThrowOtherErrorException(lErrorMessage);
        }
    }

    [WebMethod(Description = "Gets the automation process executable path")]
    public string GetAutomationProcessExecutablePath()
    {
        return coreWrapperPath;
    }

    /// <summary>
    /// Kills the automation run
    /// </summary>
    /// <param name="inRunToKill"></param>
    [WebMethod(Description = "Kills the automation run")]
    public void KillRun(ref Run inRunToKill)
    {
        // As in StartAutomationProcess, the service is built outside the try, so a failure to
        // create it is not handled here.
        AutomationService lAutomationService = GetAutomationService();
        EMessagingFailureCode lFailureCode = EMessagingFailureCode.NO_FAILURE;

        try
        {
            // A null run makes the Id access throw inside the try, so it is reported through
            // ThrowOtherErrorException like any other failure.
            lFailureCode = lAutomationService.KillRun(inRunToKill.Id);
            
        }
        catch (Exception e)
        {
            ThrowOtherErrorException("Could not kill the automation process : " + e.Message);
        }

        // These two codes raise SOAP faults directly with their own fault node; any other code
        // continues to the status update.
        switch (lFailureCode)
        {
            case EMessagingFailureCode.PROCESS_NOT_FOUND:
                throw new SoapException("The process no longer exists",
                                        SoapException.ServerFaultCode,
                                        this.Context.Request.Url.AbsoluteUri,
                                        CreateFaultNode(EMessagingFailureCode.PROCESS_NOT_FOUND));

            case EMessagingFailureCode.PROCESS_KILL_ATTEMPT_FAILURE:
                throw new SoapException("An error occurred when terminating the run",
                                        SoapException.ServerFaultCode,
                                        this.Context.Request.Url.AbsoluteUri,
                                        CreateFaultNode(EMessagingFailureCode.PROCESS_KILL_ATTEMPT_FAILURE));
        }

        // Reached only when no fault was raised above; because the run is passed by ref, the
        // caller receives this status in the response, but it is not saved anywhere here.
        inRunToKill.RunStatus = "killed";
    }

    /// <summary>
    /// Retrieves the logs associated with the given run identifier
    /// </summary>
    /// <param name="inRunId"></param>
    /// <returns></returns>
    [WebMethod(Description = "Retrieves the logs associated with the given run identifier")]
    public LogEntry[] GetLogsByRunId(Guid inRunId)
    {
        // There is no try block here, so any exception leaves the method as is, and the ASMX
        // runtime turns it into a SOAP fault.
        return GetAutomationService().GetLogByRunId(inRunId);
    }

    /// <summary>
    /// Retrieves the log associated with the given identifier
    /// </summary>
    /// <param name="inLogId"></param>
    /// <returns></returns>
    [WebMethod(Description = "Retrieves the log associated with the given identifier")]
    public LogEntry GetLogById(Guid inLogId)
    {
        // Works like GetRunById but without exception handling; a missing document, or one that is
        // not a LogEntry, comes back as null.
        CoreLogEntryFormat lLogEntryFormat = new CoreLogEntryFormat();
        IDataConnector lDataConnector = new CoreDatabaseConnector();
        Hashtable lRetrieveFilters = new Hashtable();

        lRetrieveFilters.Add(FilterHashKeys.ID, inLogId);

        return lLogEntryFormat.RetrieveDocument(lRetrieveFilters, lDataConnector) as LogEntry;
    }

    /// <summary>
    /// Retrieves the logs associated with the given identifiers
    /// </summary>
    /// <param name="inLogIds"></param>
    /// <returns></returns>
    [WebMethod(Description = "Retrieves the logs associated with the given identifiers")]
    public LogEntry[] GetLogsByIds(Guid[] inLogIds)
    {
        CoreLogEntryFormat lLogEntryFormat = new CoreLogEntryFormat();
        IDataConnector lDataConnector = new CoreDatabaseConnector();
        Hashtable lRetrieveFilters = new Hashtable();

        lRetrieveFilters.Add(FilterHashKeys.IDS, inLogIds);

        ArrayList lFoundLogs = lLogEntryFormat.RetrieveDocuments(lRetrieveFilters, lDataConnector);
        List<LogEntry> lLogList = new List<LogEntry>();

        // The cast in the foreach raises InvalidCastException for any element that is not a
        // LogEntry, and with no catch it propagates to the caller.
        foreach (LogEntry lLog in lFoundLogs)
        {
            lLogList.Add(lLog);
        }

        return lLogList.ToArray(); 
    }

    /// <summary>
    /// Retrieves the automation servers
    /// </summary>
    /// <returns></returns>
    [WebMethod(Description = "Retrieves the automation servers")]
    public Server[] GetServers()
    {
        CoreServerFormat lServerFormat = new CoreServerFormat();
        IDataConnector lDataConnector = new CoreDatabaseConnector();

        try
        {
            // An empty filter table asks the format for every server record.
            ArrayList lFoundServers = lServerFormat.RetrieveDocuments(new Hashtable(), lDataConnector);
            List<Server> lServerList = new List<Server>();

            foreach (Server lServer in lFoundServers)
            {
                lServerList.Add(lServer);
            }

            return lServerList.ToArray();
        }
        catch (Exception e)
        {
            // Unlike the run methods, this builds the SoapException itself, with an empty message,
            // the GENERIC fault node and the original exception as the inner exception.
            throw new SoapException(String.Empty, System.Web.Services.Protocols.SoapException.ServerFaultCode, this.Context.Request.Url.AbsoluteUri, CreateFaultNode(EMessagingFailureCode.GENERIC), e);
        }
    }

    /// <summary>
    /// Performs a server health check
    /// </summary>
    /// <returns></returns>
    [WebMethod(Description = "Performs a server health check")]
    public HealthStatus HealthCheck()
    {
        HealthStatus lHealthStatus = new HealthStatus();

        // Both flags are set to true without any check, so every call that reaches this point
        // returns the same result.
        lHealthStatus.CoreDaemonAvailable = true;
        lHealthStatus.DatabaseAvailable = true;

        return lHealthStatus;
    }

    /// <summary>
    /// Retrieves all the deployed recipes
    /// </summary>
    /// <returns></returns>
    [WebMethod(Description = "Retrieves all the deployed recipes")]
    public Recipe[] GetRecipes()
    {
        CoreRecipeFormat lRecipeFormat = new CoreRecipeFormat();
        IDataConnector lDataConnector = new CoreDatabaseConnector();

        try
        {
            // An empty filter table asks the format for every deployed recipe.
            ArrayList lFoundRecipes = lRecipeFormat.RetrieveDocuments(new Hashtable(), lDataConnector);
            List<Recipe> lRecipeList = new List<Recipe>();

            foreach (Recipe lRecipe in lFoundRecipes)
            {
                lRecipeList.Add(lRecipe);
            }

            return lRecipeList.ToArray();
        }
        catch (Exception e)
        {
            // Uses the same fault shape as GetServers: an empty message, the GENERIC node and the
            // inner exception.
            throw new SoapException(String.Empty, System.Web.Services.Protocols.SoapException.ServerFaultCode, this.Context.Request.Url.AbsoluteUri, CreateFaultNode(EMessagingFailureCode.GENERIC), e);
        }
    }

    /// <summary>
    /// Retrieves a deployed recipe based on the given identifier
    /// </summary>
    /// <param name="inRecipeId"></param>
    /// <returns></returns>
    [WebMethod(Description = "Retrieves a deployed recipe based on the given identifier")]
    public Recipe GetRecipeById(Guid inRecipeId)
    {
        EMessagingFailureCode lFailureCode = EMessagingFailureCode.NO_FAILURE;
        // Starts as null and stays null if the service call throws and ThrowOtherErrorException
        // returns.
        Recipe lRecipeFound = null;

        try
        {
            lFailureCode = GetAutomationService().GetRecipeById(inRecipeId, out lRecipeFound);
        }
        catch (Exception e)
        {
            ThrowOtherErrorException(e.Message, e, EMessagingFailureCode.GENERIC);
        }

        // Only these two codes are checked; any other code returns whatever the service placed in
        // lRecipeFound.
        switch (lFailureCode)
        {
            case EMessagingFailureCode.FORMAT_NOT_FOUND:
                ThrowFormatNotFoundException();
                break;
            case EMessagingFailureCode.RECIPE_NOT_RETRIEVED:
                ThrowOtherErrorException("Recipe could not be retrieved from database.", null, EMessagingFailureCode.RECIPE_NOT_RETRIEVED);
                break;
        }

        return lRecipeFound;
    }

    /// <summary>
    /// Deploys the given recipe
    /// </summary>
    /// <param name="inRecipeToSave"></param>
    /// <returns></returns>
    [WebMethod(Description = "Deploys the given recipe")]
    public bool SaveRecipe(ref Recipe inRecipeToSave)
    {
        EMessagingFailureCode lFailureCode = EMessagingFailureCode.NO_FAILURE;

        try
        {
            // The ref parameter lets changes the service makes to the recipe reach the caller in
            // the response.
            lFailureCode = GetAutomationService().SaveRecipe(ref inRecipeToSave);
        }
        catch (Exception e)
        {
            ThrowOtherErrorException(e.Message, e, EMessagingFailureCode.GENERIC);
        }

        // A duplicate name has its own code and message, so a client can tell it apart from a
        // general save failure.
        switch (lFailureCode)
        {
            case EMessagingFailureCode.FORMAT_NOT_FOUND:
                ThrowFormatNotFoundException();
                break;
            case EMessagingFailureCode.DUPLICATE_RECIPE_NAME:
                ThrowOtherErrorException("A recipe with the same name already exists.", null, EMessagingFailureCode.DUPLICATE_RECIPE_NAME);
                break;
            case EMessagingFailureCode.RECIPE_NOT_SAVED:
                ThrowOtherErrorException("Recipe could not be saved.", null, EMessagingFailureCode.RECIPE_NOT_SAVED);
                break;
        }

        // Returns true on every path that does not throw, including codes not listed in the
        // switch.
        return true;
    }

    /// <summary>
    /// Deletes the deployed recipe
    /// </summary>
    /// <param name="inRecipeToDelete"></param>
    [WebMethod(Description = "Deletes the deployed recipe")]
    public void DeleteRecipe(Recipe inRecipeToDelete)
    {
        EMessagingFailureCode lFailureCode = EMessagingFailureCode.NO_FAILURE;

        try
        {
            lFailureCode = GetAutomationService().DeleteRecipe(inRecipeToDelete);
        }
        catch (Exception e)
        {
            ThrowOtherErrorException(e.Message, e, EMessagingFailureCode.GENERIC);
        }

        // Any code other than these two ends the method without a fault.
        switch (lFailureCode)
        {
            case EMessagingFailureCode.FORMAT_NOT_FOUND:
                ThrowFormatNotFoundException();
                break;
            case EMessagingFailureCode.RECIPE_NOT_DELETED:
                ThrowOtherErrorException("Recipe cannot be deleted.", null, EMessagingFailureCode.RECIPE_NOT_DELETED);
                break;
        }
    }
}
