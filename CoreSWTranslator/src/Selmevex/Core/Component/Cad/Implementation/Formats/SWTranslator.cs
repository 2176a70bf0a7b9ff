/*
 * Runs as a separate process that imports a SolidWorks file for a parent program, reporting back
 * over a named-pipe WCF service. Main reads the command-line flags into static fields, then starts
 * a thread that exits the process once the parent process disappears, and sets up the cache only
 * when a cache folder was given. It then connects to the service, starts a keep-alive thread,
 * attaches to or launches SolidWorks, and hands control to SWImporter.DoImport. Errors are
 * gathered in a shared buffer and sent in one ReportErrors call from the finally block, before the
 * channel is disposed and SolidWorks is closed. The remaining static helpers wrap SolidWorks
 * interop calls for other parts of this partial class.
 */
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Preferences.Documents;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Utility;
using CoreSWTranslator;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class SWTranslator
    {
        /// <summary>
        /// Collects error text for the whole run; Main's finally block sends it through
        /// ReportErrors once, even when it is empty.
        /// </summary>
        private static readonly StringBuilder sb_errors = new StringBuilder();
        internal static string InputFilePath = string.Empty;
        internal static string TempFolderPath = string.Empty;
        /// <summary>
        /// Only ValidateArguments sets this; -rootId is not required, so when it is absent
        /// CreateCadDocument forces the root assembly id to -1.
        /// </summary>
        internal static int RootId = -1;
        /// <summary>
        /// Set from -docId and required by ValidateArguments; CreateCadDocument passes it to the
        /// new CAD document as its highest allocated id.
        /// </summary>
        internal static int HighestAllocatedDocId = -1;

        /// <summary>
        /// Kept as a string because it serves two purposes: it is parsed for the parent-process
        /// watcher and appended to the cache folder name.
        /// </summary>
        private static string pid = string.Empty;

        //The cache folder may not be set depending on the translator options set on web
        private static string cacheLocation = string.Empty;

        //For when we make Calc nativeface calls. This enables updating the work importing progress bar
        internal static int ImportActionId = -1;

        //Flag for deleting extra documents
        private static bool delete_extra_documents = true;

        /// <summary>
        /// Holds part documents to close by title in CloseDocument, which clears the list
        /// afterwards.
        /// </summary>
        internal static readonly Collection<SolidWorks.Interop.sldworks.IPartDoc> OpenedPartDocs = new Collection<SolidWorks.Interop.sldworks.IPartDoc>();

        /// <summary>
        /// Stays null if ConnectToService fails; the keep-alive loop and the error report in Main
        /// both test for null, and Dispose sets it back to null.
        /// </summary>
        internal static ISWAdvancedFormatService FormatServiceChannel;
        private static ChannelFactory<ISWAdvancedFormatService> channel;

        private static Thread killTimerThread;

        internal static SolidWorks.Interop.sldworks.ISldWorks SolidWorksApp;
        internal static SolidWorks.Interop.sldworks.IModelDoc2 ActiveDocument;

        /// <summary>
        /// True when the connected SolidWorks process already appeared in the process snapshot
        /// taken before connecting; it then decides whether the app is exited and whether the
        /// process may be killed.
        /// </summary>
        internal static bool SolidWorksAlreadyRunning;

        /// <summary>
        /// Prefix of the custom property names that GetCadId reads; for example, it reads the
        /// property "SELMEVEX-cadId".
        /// </summary>
        internal const string CadIdPrefix = "SELMEVEX-";

        private static Thread watchingParentProcessThread;

        public static IDisposableLogger logger;

       
        public SWTranslator()
        {
        }

        /// <summary>
        /// The store folder name ends with the parent pid, so with pid "1234" it is the core temp
        /// path followed by "Cache_1234". The location is set only if the store succeeds, and
        /// errors are only logged if both succeed.
        /// </summary>
        private static void InitializeCache(string cachePath, string tempPath)
        {
            // Plain string concatenation, so no separator is inserted between the temp path and
            // "Cache_".
            var cacheDir = ApplicationInfo.GetSelmevexCoreTempDirectoryPath() + "Cache_" + tempPath;

            if (CoreCacheManager.Instance.SetCacheFileStore(cacheDir))
            {
                if (CoreCacheManager.Instance.SetCacheLocation(cachePath, false))
                {
                    // The handler is removed again in TerminateCache, but only when deleteCache is
                    // true.
                    CoreCacheManager.Instance.CacheError += ReportCacheError;
                }
            }
        }

        private static void TerminateCache(bool deleteCache)
        {
            if (deleteCache)
            {
                CoreCacheManager.Instance.CacheError -= ReportCacheError;
                // try clearing cacheDocuments, but this action may cause exception occurring very rarely.
                try
                {
                    CoreCacheManager.Instance.ClearCacheDocuments(false);
                }
                catch (Exception e)
                {
                    logger.LogWarning("Exception during ClearCacheDocuments() : " + e);
                }
            }
            // after stopping the cache manager, we cannot restart it, so we need to clear cacheDocuments earlier.
            CoreCacheManager.Instance.Terminate(false);
        }

        /// <summary>
        /// The event arguments are ignored; every cache error produces the same log line.
        /// </summary>
        private static void ReportCacheError(object sender, CacheErrorEventArgs e)
        {
            logger.LogError("Error saving data to cache");
        }

        /// <summary>
        /// Applies one visibility flag to both the part and the assembly document types.
        /// </summary>
        private static void SetDocumentVisibile(bool isVisible)
        {
            SolidWorksApp.DocumentVisible(isVisible, (int)swDocumentTypes_e.swDocPART);
            SolidWorksApp.DocumentVisible(isVisible, (int)swDocumentTypes_e.swDocASSEMBLY);
        }

        /// <summary>
        /// Closes all solidworks documents and exits application
        /// </summary>
        /// <param name="filename">Old title of ActiveDocument before it got saved</param>
        private static void CloseDocument(string filename)
        {
            // Each tracked part is closed through its window title, so the collection is cast to
            // IModelDoc2 only to read GetTitle.
            foreach (var part in OpenedPartDocs)
            {
                SolidWorksApp.QuitDoc(((SolidWorks.Interop.sldworks.IModelDoc2)part).GetTitle());
            }
            OpenedPartDocs.Clear();

            // The main document is closed only when the import opened it itself; a document the
            // user already had open stays open.
            if (SWImporter.IsDocOpenedByCore)
            {
                SolidWorksApp.CloseDoc(filename);
            }
            if (!SolidWorksAlreadyRunning)
            {
                //only close SolidWorks if we opened SolidWorks
                SolidWorksApp.ExitApp();
            }
            // Drops the remaining references, then forces a collection and waits for finalizers so
            // unreferenced interop wrappers are finalized before the application reference is
            // cleared.
            ActiveDocument = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            SolidWorksApp = null;
        }

        /// <summary>
        /// Establish a persistent connection with the SWTranslator WCF service
        /// </summary>
        private static void ConnectToService()
        {
            try
            {
                // A local named pipe with maximum reader quotas and message size, so that large
                // assemblies fit in one message; sends time out after 15 minutes.
                channel = new ChannelFactory<ISWAdvancedFormatService>(
                    new NetNamedPipeBinding()
                    {
                        ReaderQuotas = XmlDictionaryReaderQuotas.Max,
                        SendTimeout = TimeSpan.FromMinutes(15),
                        MaxReceivedMessageSize = Int32.MaxValue
                    },
                    new EndpointAddress("net.pipe://localhost/SWAdvanced/CoreSWTranslatorService"));
                // Failures here are only logged, so FormatServiceChannel stays null. The
                // keep-alive thread then ends at once, and Main skips sending the error report.
                FormatServiceChannel = channel.CreateChannel();
            }
            catch (Exception)
            {
                // For now, just log as error
                logger.LogError("An error occurred while connecting to SWTranslator service.");
            }
        }
        internal static void CreateCadDocument(out ICadDocument cadDoc, out ICadAssembly rootCadAssembly)
        {
            cadDoc = new CadDocument();
            // The root assembly gets the id passed on the command line instead of an id allocated
            // inside the new document.
            rootCadAssembly = cadDoc.GetProduct().CreateRootAssemblyAndForceSetId(RootId);
            // Note setting the highest allocated id in CTFX fixes the problem where the same ID could be allocated twice without the customer opening the CTFX file.
            // Therefore reducing the amount of crashes regarding ID already exist in the table.
            cadDoc.SetHighestAllocatedId(HighestAllocatedDocId);
        }

        private static void SetLoggingProperties()
        {
            //Set up the logging decorators.
            IPreferences preferences = PreferencesUtility.Instance.GetPreferences();
            var loggingDoc = LoggingDocument.Instance;

            //Need to call this first.
            loggingDoc.SetPreferences(preferences);

            //Assign all the members to the document.
            loggingDoc.SetApplicationType(LoggingApplicationType.SolidWorksTranslator);
            IEventLogConnector eventLogConnector = new CoreEventLogConnector();
            loggingDoc.SetEventLogConnector(eventLogConnector);
            IDataConnector fileLogConnector = new CoreFileConnector();
            loggingDoc.SetFileLogConnector(fileLogConnector);
            IFormat logEntryFormat = new CoreLogEntryFormat();
            loggingDoc.SetLogEntryFormat(logEntryFormat);
        }

        /// <summary>
        /// Each flag takes the next argument as its value, and unknown arguments are skipped. A
        /// flag given as the last argument, or a non-numeric id, throws, and Main's catch turns
        /// that into a reported error.
        /// </summary>
        private static bool ValidateArguments(string[] args)
        {
            int counter;
            for (counter = 0; counter < args.Length; counter++)
            {
                switch (args[counter])
                {
                    case "-i"://input filename
                        InputFilePath = args[++counter];
                        break;
                    case "-f"://Folder Containing Temporary Files
                        TempFolderPath = args[++counter];
                        break;
                    case "-rootId": // high cad id
                        RootId = Int32.Parse(args[++counter]);
                        break;
                    case "-docId":// high cad id
                        HighestAllocatedDocId = Int32.Parse(args[++counter]);
                        break;
                    case "-pid"://id of parent process. Translator must exit if parent process exit
                        pid = args[++counter];
                        break;
                    case "-cache":
                        cacheLocation = args[++counter];
                        break;
                    case "-importActionId":
                        ImportActionId = Int32.Parse(args[++counter]);
                        break;
                }
            }
            //Check that options are filled properly
            bool valid = true;

            // Input path, temp folder, -docId, -pid and -importActionId are required; -rootId and
            // -cache are not.
            if (InputFilePath == string.Empty || TempFolderPath == string.Empty
                || HighestAllocatedDocId == -1 || pid == string.Empty
                || ImportActionId == -1)
            {
                valid = false;
                Console.WriteLine("Usage: CoreSWTranslator -i [<InputSWFileLocation>]" +
                    " -o [<OutputSWFileLocation>] -f [<TempFolderPath> -docId [<highestCadDocId>]" +
                    " -pid [<parentProcessId>] -cache[cacheFolder] " +
                    "-importActionId[<importActionId>] ]");
                logger.LogError("CoreSWTranslator cannot be run since arguments are incorrect.");

            }
            // Without a cache folder, the cache is neither initialized in Main nor cleared in
            // TerminateCache.
            if (cacheLocation == string.Empty)
            {
                delete_extra_documents = false;
            }
            return valid;
        }
        private static void StartThreadToKeepSessionAlive()
        {
            watchingParentProcessThread = new Thread(new ThreadStart(KeepSessionAlive));
            watchingParentProcessThread.Start();
        }

        /// <summary>
        /// Pings the service every five minutes so the import server does not time out the session.
        /// The loop ends only when the channel is null, or when AbortThreadKeepSessionAlive stops
        /// the thread.
        /// </summary>
        private static void KeepSessionAlive()
        {
            while (true)
            {
                if (FormatServiceChannel == null)
                {
                    break;
                }
                FormatServiceChannel.KeepSessionAlive();
                Thread.Sleep(TimeSpan.FromMinutes(5));
            }
        }

        /// <summary>
        /// Kill or abort thread that keep session alive with Import Server after translator finish import files
        /// </summary>
        private static void AbortThreadKeepSessionAlive()
        {
            if (watchingParentProcessThread == null)
            {
                return;
            }

            try
            {
                watchingParentProcessThread.Abort();
                // Waits at most five seconds for the aborted thread; any failure is swallowed so
                // cleanup continues.
                watchingParentProcessThread.Join(5000); // wait 5s, for release resource
            }
            catch
            {
                //fail to abrot thread. do nothing.
            }
        }

        /// <summary>
        /// The pid was already checked as non-empty by ValidateArguments, but it is parsed here
        /// with the invariant culture; a non-numeric pid throws into Main's catch.
        /// </summary>
        private static void WatchingParentProcessThread()
        {
            if (pid == string.Empty)
            {
                return;
            }

            killTimerThread = new Thread(new ParameterizedThreadStart(timer_CheckParentProcessExit));
            killTimerThread.Start(Int32.Parse(pid, CultureInfo.InvariantCulture));
        }

        private static void AbortWatchingParentProcessThread()
        {
            if (killTimerThread == null)
            {
                return;
            }

            try
            {
                killTimerThread.Abort();
                killTimerThread.Join(5000); // wait 5s, for release resource
            }
            catch
            {
                // fail to abort thread. do nothing.
            }
        }

        /// <summary>
        /// Closes the proxy first and then the factory. If either close throws, whatever is still
        /// non-null is aborted instead; a proxy that closed successfully is already null, so only
        /// the factory is aborted.
        /// </summary>
        private static void Dispose()
        {
            try
            {
                if (FormatServiceChannel != null)
                {
                    ((IClientChannel)FormatServiceChannel).Close();
                    FormatServiceChannel = null;
                }
                if (channel != null)
                {
                    channel.Close();
                    channel = null;
                }
            }
            catch (Exception)
            {
                if (FormatServiceChannel != null)
                {
                    ((IClientChannel)FormatServiceChannel).Abort();
                }


                if (channel != null)
                {
                    channel.Abort();
                }

            }
        }

        /// <summary>
        /// Checks every 30 seconds. GetProcessById throws once the parent is gone, which breaks the
        /// loop and ends the translator with exit code 1.
        /// </summary>
        private static void timer_CheckParentProcessExit(object param)
        {
            int processId = (int)param;
            while (true)
            {
                try
                {
                    Process.GetProcessById(processId);

                }
                catch
                {
                    // if process cannot be found, or -1 process is returned
                    // parent process is stopped.
                    break;

                }
                Thread.Sleep(TimeSpan.FromSeconds(30));
            }
            Environment.Exit(1);
        }

        internal static int GetCadId(SolidWorks.Interop.sldworks.IModelDoc2 swModel)
        {
            string value, resolved_value;
            // Reads the document-level property (empty configuration name) named with CadIdPrefix
            // + "cadId".
            swModel.Extension.CustomPropertyManager[""].Get4(CadIdPrefix + "cadId", false, out value, out resolved_value);
            // A missing or empty value gives -1; a value that is not an integer makes int.Parse
            // throw.
            return String.IsNullOrEmpty(value) ? -1 : int.Parse(value);
        }

        /// <summary>
        /// Returns the faces of solid bodies first and then those of sheet bodies. Both queries
        /// pass false as the visible-only flag, so hidden bodies are included, and a null body
        /// array adds nothing.
        /// </summary>
        internal static IEnumerable<SolidWorks.Interop.sldworks.IFace2> GetFaces2(SolidWorks.Interop.sldworks.IPartDoc partDoc)
        {
            var result = new List<SolidWorks.Interop.sldworks.IFace2>();
            object[] visibleBodies = (object[])partDoc.GetBodies2((int)swBodyType_e.swSolidBody, false);
            object[] allBodies = (object[])partDoc.GetBodies2((int)swBodyType_e.swSheetBody, false);
            if (visibleBodies != null)
            {

                foreach (SolidWorks.Interop.sldworks.IBody2 body in visibleBodies)
                {
                    foreach (SolidWorks.Interop.sldworks.IFace2 face in (object[])body.GetFaces())
                    {
                        result.Add(face);
                    }
                }
            }
            if (allBodies != null)
            {
                foreach (SolidWorks.Interop.sldworks.IBody2 surfaceBody in allBodies)
                {
                    foreach (SolidWorks.Interop.sldworks.IFace2 face in (object[])surfaceBody.GetFaces())
                    {
                        result.Add(face);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Needs the default part template set in the SolidWorks user preferences. The result is
        /// null if the new document is not a part.
        /// </summary>
        internal static SolidWorks.Interop.sldworks.IPartDoc CreateTemporaryPart()
        {
            string defaultPartTemplatePath = SolidWorksApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart);
            if (string.IsNullOrEmpty(defaultPartTemplatePath))
            {
                throw new Exception("Could not create a temporary part. Please verify that the default part template has been set to a valid filepath in SolidWorks options.");
            }
            // Uses the A-size template constant with zero width and height.
            return SolidWorksApp.NewDocument(defaultPartTemplatePath, (int)swDwgTemplates_e.swDwgTemplateAsize, 0, 0) as SolidWorks.Interop.sldworks.IPartDoc;
        }

        /// <summary>
        /// Only part and assembly documents support a feature lookup by name; any other document
        /// type returns null.
        /// </summary>
        internal static SolidWorks.Interop.sldworks.IFeature GetFeatureByName(SolidWorks.Interop.sldworks.IModelDoc2 modelDoc, string featureName)
        {
            if (modelDoc is SolidWorks.Interop.sldworks.IPartDoc)
            {
                return ((SolidWorks.Interop.sldworks.IPartDoc)modelDoc).FeatureByName(featureName) as SolidWorks.Interop.sldworks.IFeature;
            }
            else if (modelDoc is SolidWorks.Interop.sldworks.IAssemblyDoc)
            {
                return ((SolidWorks.Interop.sldworks.IAssemblyDoc)modelDoc).FeatureByName(featureName) as SolidWorks.Interop.sldworks.IFeature;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Works on a copy of the body. With solidOrSurface true, a single feature comes from
        /// CreateFeatureFromBody3; otherwise one entry is added for each surface feature returned.
        /// </summary>
        internal static IEnumerable<SolidWorks.Interop.sldworks.IFeature> CreateFeaturesFromBody(SolidWorks.Interop.sldworks.IPartDoc partDoc, SolidWorks.Interop.sldworks.IBody2 body, bool solidOrSurface)
        {
            var result = new List<SolidWorks.Interop.sldworks.IFeature>();
            SolidWorks.Interop.sldworks.IBody2 copiedBody = body.Copy() as SolidWorks.Interop.sldworks.IBody2;
            if (solidOrSurface)
            {
                object feature = partDoc.CreateFeatureFromBody3(copiedBody, false, 0);
                result.Add(feature as SolidWorks.Interop.sldworks.IFeature);
            }
            else
            {
                foreach (object feature in (object[])partDoc.CreateSurfaceFeatureFromBody(copiedBody, 0))
                {
                    result.Add(feature as SolidWorks.Interop.sldworks.IFeature);
                }
            }
            return result;
        }

        /// <summary>
        /// The list is a snapshot of SolidWorks process ids taken before connecting. For example, a
        /// snapshot of [4100] and a connected pid of 4100 gives true, while a newly launched pid of
        /// 5200 gives false. If reading the pid throws, the instance is treated as launched here.
        /// </summary>
        private static bool CheckIfRunByUser(IEnumerable<int> revIds)
        {
            try
            {
                int processID = SolidWorksApp.GetProcessID();
                return revIds.Any(id => id == processID);
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Keeps only processes named sldworks that have not exited; errors while listing or
        /// inspecting processes leave the list partial or empty rather than throwing.
        /// </summary>
        private static IEnumerable<int> GetSWAppReverseIdList()
        {
            var reverseIds = new List<int>();
            try
            {
                var allSwProcesses = Process.GetProcessesByName(@"sldworks");
                if (allSwProcesses.Length != 0)
                {
                    foreach (var process in allSwProcesses)
                    {
                        try
                        {
                            if (!process.HasExited)
                            {
                                reverseIds.Add(process.Id);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return reverseIds;
        }

        private static void Main(string[] args)
        {
            using (var originalLogger = new TranslationLoggerBuilder()
                                                    .Console(LogLevel.Debug)
                                                    .LoggingDocument(LogLevel.Debug)
                                                    .Build())
            {
                logger = originalLogger;
                try
                {
                    // Use a message box to attach debugger from IPO .net callouts.
                    if (Environment.GetEnvironmentVariable("SELMEVEX_DEBUGGER_WAIT") == "on")
                    {
                        Console.WriteLine(@"(msvc-debug ""CoreSWTranslator.exe"")");
                        System.Windows.Forms.MessageBox.Show("Debug wait for CoreSWTranslator.exe process");
                    }

                    SetLoggingProperties();

                    // Returns without touching the service or SolidWorks, but the finally block
                    // still runs cleanup with the default static values.
                    if (!ValidateArguments(args)) return;

                    WatchingParentProcessThread();

                    if (delete_extra_documents)
                    {
                        InitializeCache(cacheLocation, pid);
                    }

                    //Connecting to the service needs to be executed before connecting to the Solidworks App.
                    ConnectToService();

                    //Need to keep session alive to stop import server from timing out durring import.
                    StartThreadToKeepSessionAlive();

#pragma warning disable CS0618 // Type or member is obsolete
                    // The snapshot must come before ConnectToSolidWorks; otherwise a process
                    // started by the connection would look like one the user already had running.
                    var reverseIds = GetSWAppReverseIdList();
                    ConnectToSolidWorks(true);

                    SolidWorksAlreadyRunning = CheckIfRunByUser(reverseIds);
#pragma warning restore CS0618 // Type or member is obsolete

                    // A user's own session stays under user control; an instance launched here is
                    // handed to the background instead.
                    SolidWorksApp.UserControl = SolidWorksAlreadyRunning;
                    SolidWorksApp.UserControlBackground = !SolidWorksAlreadyRunning;
                    SolidWorksApp.CommandInProgress = true;


                    SWImporter.DoImport();
                }
                catch (Exception ex)
                {
                    sb_errors.AppendLine("An exception occurred when translating the SolidWorks file: " + ex.Message);
                    logger.LogError("An exception occurred when translating the SolidWorks file: " + ex);
                }
                finally
                {
                    if (SolidWorksApp != null)
                    {
                        SolidWorksApp.CommandInProgress = false;
                    }
                    // The errors are sent here because Dispose, called a few lines later, closes
                    // the channel and sets it to null.
                    if (FormatServiceChannel != null && ((IClientChannel)FormatServiceChannel).State == CommunicationState.Opened)
                    {
                        FormatServiceChannel.ReportErrors(sb_errors.ToString());
                    }

                    // Cleanup order: cache, then both helper threads, then the service channel,
                    // and SolidWorks last.
                    TerminateCache(delete_extra_documents);
                    AbortThreadKeepSessionAlive();
                    AbortWatchingParentProcessThread();
                    Dispose();

                    try
                    {
                        // The pid is read before CloseDocument clears SolidWorksApp. If
                        // SolidWorksApp is null, this throws and the rest of the block is skipped
                        // with a warning.
                        int reverseId = SolidWorksApp.GetProcessID();

                        CloseDocument(ActiveDocument != null ? ActiveDocument.GetTitle() : "");

                        if (!SolidWorksAlreadyRunning)
                        {
                            // Waits for a SolidWorks process launched here to exit, checking once
                            // a second. On the fourth check, after about three seconds, it tries
                            // once to kill the process, then keeps waiting until the process is
                            // gone.
                            int counter = 0;
                            while (Process.GetProcesses().Any(x => x.Id == reverseId))
                            {
                                if (counter == 3)
                                {
                                    try
                                    {
                                        Process.GetProcessById(reverseId).Kill();
                                    }
                                    catch { }
                                }
                                Thread.Sleep(1000);
                                counter++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning("Exception thrown in SWTranslator in finally block : " + ex);
                    }
                }
            }
        }

    }
    [Obfuscation(Exclude = true)]
    internal struct AnnotationAttachmentNameInfo
    {
        /// <summary>
        /// Ties an annotation and its owner to a face identified by name.
        /// </summary>
        internal int gdtId;
        internal int annotationOwnerId;
        internal string faceName;
    }
    [Obfuscation(Exclude = true)]
    internal struct AssemblyAnnotationAttachmentInfo
    {
        /// <summary>
        /// The assembly variant keeps the face object itself together with the name of the
        /// component it belongs to.
        /// </summary>
        internal SolidWorks.Interop.sldworks.IFace2 associatedFace;
        internal int annotationId;
        internal int annotationOwnerId;
        internal string componentName;
    }
    [Obfuscation(Exclude = true)]
    internal struct AssemblySyntheticAnnotationAttachmentInfo
    {
        /// <summary>
        /// The synthetic variant lists face ids instead of a face object or a name.
        /// </summary>
        internal int annotationId;
        internal int annotationOwnerId;
        internal List<int> faceIds;
    }
}
