/*
 * Reads SolidWorks part and assembly files into a CAD document by running an external translator
 * process and hosting a named-pipe service on this same instance for the translator to call back
 * into. OnReadDocument checks the license and the translator executable, takes a machine-wide
 * mutex, makes a per-read temp subfolder and stores the target document in currentDocument.
 * ImportSWFile then opens the service host and blocks until the translator exits. The service
 * methods AppendAssemblyToCadDocument, GetCadAssembly and ReportErrors read or write
 * currentDocument and translationErrorMessage, which are only set up between that assignment and
 * the finally block of the read. Writing returns failure, and SetNamedOptions copies three
 * optional keys into the shared option objects.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Selmevex.Core.Component.Caching.Implementation.Common.Caches;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using CoreSWTranslator;
using Selmevex.Core.Component.Caching.Implementation.Manager;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    ///     This class implements the SolidWorks advanced file format
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class SolidWorksAdvancedFormat : CadFileFormat, ISWAdvancedFormatService
    {        
        /// <summary>
        /// File name of the translator executable; CheckPreRequisites, StartSWApplicationForImport
        /// and IsReadyForUse each join it to translatorExeLocation with a directory separator.
        /// </summary>
        private const string translatorName = "CoreSWTranslator.exe";                       

        /// <summary>
        ///  We use this servicehost for callbacks from CoreSWTranslator.
        /// </summary>
        private ServiceHost host = null;
        /// <summary>
        /// Document being filled by the current read; the service methods dereference it, so a call
        /// to them outside OnReadDocument's try block would throw NullReferenceException.
        /// </summary>
        private ICadDocument currentDocument = null;

        /// <summary>
        ///     This property retrieves the identifier
        ///     for this CAD format.
        /// </summary>
        public override FormatId Id => FormatIds.SolidWorksAdvancedFileFormat;

        /// <summary>
        ///     This method creates a listener to allow other instances of application to call back with a cad assembly.
        /// </summary>
        /// <returns></returns>
        private bool StartRemoteTranslationService()
        {
            // Any exception while building or opening the host aborts it and returns false, so
            // ImportSWFile stops before the translator is launched.
            try
            {
                Uri remoteTranslationUri = new Uri("net.pipe://localhost/SWAdvanced/");

                // Passing this instance as the singleton service object means incoming calls land
                // on the same object whose currentDocument and translationErrorMessage fields
                // OnReadDocument set.
                host = new ServiceHost(this, remoteTranslationUri);

                // The message size is int.MaxValue and the reader quotas are at their maximum, so
                // large assembly payloads are not rejected; the receive timeout lets the channel
                // stay idle up to ten minutes.
                var endPointToRegister = new NetNamedPipeBinding()
                {
                    MaxReceivedMessageSize = 2147483647,
                    ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max,
                    ReceiveTimeout = TimeSpan.FromMinutes(10)
                };

                // A new host is created for every read and is closed or aborted in
                // OnReadDocument's finally block.
                host.AddServiceEndpoint(typeof(ISWAdvancedFormatService), endPointToRegister, "CoreSWTranslatorService");

                // The host must be open before the translator starts, because the translator's
                // calls arrive while StartSWApplicationForImport is still waiting.
                host.Open();
            }
            catch (Exception)
            {
                host.Abort();
                return false;
            }

            return true;
        }

        /// <summary>
        ///     This method checks to make sure we have everything we need to read / write a file.
        /// </summary>
        /// <param name="isExport">  </param>
        private IOutputArgs CheckPreRequisites(bool isExport)
        {
            // Starts as failure; each failed check returns straight away with its own message, and
            // Success becomes true only after every check passes.
            var outputArgs = new CoreOutputArgs{ Success = false };

            //check the licensing
            if (!isExport && !ReadLicensed)
            {
                outputArgs.ErrorMessage = "Required license to read " + GetPopularName() + " files could not be obtained";
                return outputArgs;
            }

            // Reads are gated on ReadLicensed and exports on WriteLicensed, whose bits are ReadBit
            // and WriteBit below.
            if (isExport && !WriteLicensed)
            {
                outputArgs.ErrorMessage = "Required license to write " + GetPopularName() + " files could not be obtained";
                return outputArgs;
            }

            //check that we have our Advanced Translation Service
            if (!File.Exists(translatorExeLocation + Path.DirectorySeparatorChar + translatorName))
            {
                outputArgs.ErrorMessage = "Could not locate the application to translate SolidWorks files. Please contact Selmevex sales to license this component.";
                return outputArgs;
            }

            // Reached only when the required license is present and the translator executable
            // exists under the application root.
            outputArgs.Success = true;
            return outputArgs;
        }

        /// <summary>
        /// Runs the translator and blocks until it exits, returning failure on a nonzero exit code
        /// or on a launch exception. For example, rootId 1, highestId 57 and importActionId 4 give
        /// "-rootId 1 -docId 57 -pid &lt;this process id&gt; -importActionId 4".
        /// </summary>
        private static IOutputArgs StartSWApplicationForImport(string swFileLocation, string tempSubFolderPath, int rootId, int highestId, int importActionId)
        {
            var outputArgs = new CoreOutputArgs { Success = true };

            try
            {
                string exeName = translatorExeLocation + Path.DirectorySeparatorChar + translatorName;
                // The document's highest allocated id is passed as -docId, and the current process
                // id as -pid.
                string appArguments =
                    string.Format("-i \"{0}\" -f \"{1}\" -rootId {2} -docId {3} -pid {4} -importActionId {5}", swFileLocation, tempSubFolderPath, rootId, highestId, Process.GetCurrentProcess().Id, importActionId);

                // The cache location is appended only when the cache manager's mode is anything
                // other than Off.
                if ( CoreCacheManager.Instance.GetCacheMode() != Caching.Interfaces.Manager.ECacheMode.Off )
                {
                    appArguments += " -cache \"" + CoreCacheManager.Instance.GetCacheLocation() + "\"";
                }
                
                // The window is hidden and the shell is bypassed; the working directory is the
                // shared SWTemp folder, while the per-read subfolder goes in through -f.
                Process t1 = new Process
                {
                    StartInfo =
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = appArguments,
                        UseShellExecute = false,
                        FileName = exeName,
                        WorkingDirectory = tempFolderPath
                    }
                };
                t1.Start();

                // Waits with no timeout, so the read cannot finish until the translator ends,
                // whatever callbacks it makes.
                t1.WaitForExit();

                // Only a nonzero exit code counts as failure here; errors the translator reports
                // through ReportErrors are checked later in OnReadDocument.
                if (t1.ExitCode != 0)
                {
                    outputArgs.Success = false;
                    outputArgs.ErrorMessage = "SolidWorks translator exited with an error.";
                }
            }
            catch (Exception )
            {
                // Only failures to launch end up here.
                outputArgs.Success = false;
                outputArgs.ErrorMessage = "An error occurred when starting SolidWorks translator.";
            }

            return outputArgs;
        }

        /// <summary>
        ///     This method creates a temp folder for working in.
        /// </summary>
        private static bool CreateTempFolder(string folderPath)
        {
            // Returns true when the folder already exists or was created, and false when creation
            // throws.
            if (!Directory.Exists(folderPath))
            {
                try
                {
                    Directory.CreateDirectory(folderPath);
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
            return true;
        }

        /// <summary>
        ///     This method deletes the entire temp folder if it exists.
        /// </summary>
        private static void DeleteTempFolder()
        {
            // Deletes the whole SWTemp folder, including every per-read subfolder, and swallows
            // exceptions so a failed cleanup does not change the read's result.
            try
            {
                if (Directory.Exists(tempFolderPath))
                {
                    Directory.Delete(tempFolderPath, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Ends with a backslash, so OnReadDocument can append a GUID directly to form the
        /// subfolder path.
        /// </summary>
        private static readonly string tempFolderPath = ApplicationInfo.GetSelmevexCoreTempDirectoryPath() + @"SWTemp\";
        private static readonly string translatorExeLocation = CoreFileUtility.GetRootPath();

        /// <summary>
        ///     This method imports a SW file into a CadDocument.
        /// </summary>
        /// <param name="fileName">  </param>
        /// <param name="tempSubFolderPath">  </param>
        /// <param name="rootId">  </param>
        /// <param name="highestDocId">  </param>
        /// <param name="importActionId">  </param>
        private IOutputArgs ImportSWFile(string fileName, string tempSubFolderPath, int rootId, int highestDocId, int importActionId)
        {
            // The host is opened before the translator is started; either failure returns its own
            // message, and the message from StartSWApplicationForImport is dropped.
            IOutputArgs outputArgs = new CoreOutputArgs { Success = false };

            if (!StartRemoteTranslationService())
            {
                outputArgs.ErrorMessage = "Could not start remote translation service.";
                return outputArgs;
            }

            if (!StartSWApplicationForImport(fileName, tempSubFolderPath, rootId, highestDocId, importActionId).Success)
            {
                outputArgs.ErrorMessage = "An exception occurred while starting SolidWorks translator.";
                return outputArgs;
            }

            outputArgs.Success = true;
            return outputArgs;
        }

        /// <summary>
        /// Set by the ReportErrors callback, cleared at the start of each read and checked after
        /// the translator exits.
        /// </summary>
        string translationErrorMessage = string.Empty;
        
        #region File Reading

        /// <summary>
        ///     This method reads a file into a CadDocument.
        /// </summary>
        /// <param name="fileName">
        ///     This is the file name to read.
        /// </param>
        /// <param name="cadDocument">
        ///     This is the cad document being populated.
        /// </param>
        /// <param name="importActionId">  </param>
        protected override IOutputArgs OnReadDocument(string fileName, ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
        {
            var outputArgs = CheckPreRequisites(false);
            if (!outputArgs.Success)
            {
                return outputArgs;
            }

            //start off with false for success. If we succeed, we'll make it true at the end.
            outputArgs.Success = false;

            // The named mutex limits reads to one at a time across processes on the machine. If a
            // previous owner ended without releasing it, WaitOne throws AbandonedMutexException
            // but the mutex is still acquired, so the empty catch lets this thread carry on as
            // owner.
            using (Mutex m = new Mutex(false, "Selmevex SolidWorks Application"))
            {
                try
                {
                    if (!m.WaitOne(TimeSpan.FromSeconds(3), false))
                    {
                        outputArgs.ErrorMessage = "Advanced Format instance already running. Could not obtain license.";
                        return outputArgs;
                    }
                }
                catch (AbandonedMutexException)
                {

                }

                // A new GUID per call keeps each read's files in their own subfolder under SWTemp.
                string tempSubFolderPath = tempFolderPath + Guid.NewGuid().ToString();
                
                //create temp storage for some of the work we are going to need to do
                if (!CreateTempFolder(tempSubFolderPath))
                {
                    outputArgs.ErrorMessage = "Could not create storage for temp files";
                    // This path is outside the try/finally below, so the mutex has to be released
                    // here by hand.
                    m.ReleaseMutex();
                    return outputArgs;
                }

                try
                {
                    // Captured before a root assembly is created: only a document that had no
                    // assemblies gets a default view assigned after the import.
                    bool needToAutoAssignView = (cadDocument.GetProduct().AssemblyCount == 0);

                    //need a root existing before trying any transfer, set up a root
                    if( cadDocument.GetProduct().RootAssembly == null )
                    {
                        cadDocument.GetProduct().CreateRootAssembly();
                    }

                    // Set before the translator starts so its callbacks find the document;
                    // clearing the message keeps a previous read's errors from failing this one.
                    currentDocument = cadDocument;
                    translationErrorMessage = string.Empty;

                    //import the CAD file to our temp folder.
                    outputArgs = ImportSWFile(fileName, tempSubFolderPath, cadDocument.GetProduct().RootAssembly.Id,
                        cadDocument.HighestAllocatedId, importActionId);
                    // Returning inside the try still runs the finally block, which clears
                    // currentDocument, deletes temp files, closes the host and releases the mutex.
                    if (!outputArgs.Success)
                    {
                        return outputArgs;
                    }

                    // Rebuilds the occurrence tree after the translator's callbacks have appended
                    // assemblies.
                    cadDocument.GetProduct().RefreshOccurrenceTree();
                    if (needToAutoAssignView)
                    {
                        cadDocument.GetProduct().AutoAssignDefaultView();
                    }

                    // Reported errors turn the read into a failure even when the translator exited
                    // with code 0; the refresh and view assignment above have already changed the
                    // document by then.
                    if (!string.IsNullOrEmpty(translationErrorMessage))
                    {
                        LoggingDocument.Instance.Log(LoggingLevel.INFO, "error", translationErrorMessage);
                        outputArgs.Success = false;
                        outputArgs.ErrorMessage = translationErrorMessage;
                        return outputArgs;
                    }
                }
                catch (Exception)
                {
                    outputArgs.Success = false;
                    outputArgs.ErrorMessage = "An exception occurred while reading SolidWorks file.";
                }
                finally
                {
                    // If Close throws, Abort is used instead, and the mutex is released last so
                    // the next read cannot start before cleanup ends.
                    currentDocument = null;
                    DeleteTempFolder();
                    try
                    {
                        if (host != null)
                        {
                            host.Close();
                        }
                    }
                    catch (Exception)
                    {
                        host?.Abort();
                    }
                    m.ReleaseMutex();
                }
                return outputArgs;
            }
            
        }

        #endregion File Reading

        #region File Writing
        /// <summary>
        /// Export is not supported: the result is always failure with documentId set to null.
        /// </summary>
        protected override IOutputArgs OnWriteDocument(string filePath, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences, int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            documentId = null;
            return new CoreOutputArgs { Success = false, ErrorMessage = "Solidworks export has been deprecated." };
        }
        #endregion File Writing

        /// <summary>
        /// Single instances shared by SetNamedOptions and every getter below, so values set through
        /// options are what callers read back.
        /// </summary>
        private readonly SWAdvancedExportOptions exportOptions = new SWAdvancedExportOptions();
        private readonly SWAdvancedImportOptions importOptions = new SWAdvancedImportOptions();

        /// <summary>
        /// Checks only that the translator executable exists, not the license; licensing is checked
        /// per read in CheckPreRequisites.
        /// </summary>
        public override bool IsReadyForUse()
        {
            return File.Exists(translatorExeLocation + Path.DirectorySeparatorChar + translatorName);
        }

        /// <summary>Method to get the list of import file extensions supported</summary>
        /// <returns>array containing all supported import file extensions</returns>
        public override string[] GetImportSupportedFileExtensions()
        {
            return new[] { ".sldprt", ".sldasm" };
        }

        /// <summary>Method to get the popular name of the format</summary>
        /// <returns>Name</returns>
        public override string GetPopularName()
        {
            return "SolidWorks Advanced MBD";
        }

        protected override ICoreApplicationSettings CreateImportPreferences()
        {
            return new SWAdvancedFileFormatImportPreferences();
        }

        protected override ICoreApplicationSettings CreateExportPreferences()
        {
            return new SWAdvancedFileFormatExportPreferences();
        }

        public sealed override int ReadBit
        {
            get
            {
                return (int)ELicenseType.SWAdvancedRead;
            }
        }

        public sealed override int WriteBit
        {
            get
            {
                return (int)ELicenseType.SWAdvancedWrite;
            }
        }

        /// <summary>
        ///     This method appends an assembly to our CAd Document.
        /// </summary>
        /// <param name="cadAssembly">  </param>
        /// <param name="highestAllocatedId">  </param>
        public void AppendAssemblyToCadDocument(ICadAssembly cadAssembly, int highestAllocatedId)
        {
            // Service method used during a read; it forwards the assembly and the translator's
            // highest allocated id to the current document.
            currentDocument.AppendAssemblyToProduct(cadAssembly, highestAllocatedId);
        }

        public void ReportErrors(string errors)
        {
            // Each call overwrites the previous text, so only the last reported errors reach
            // OnReadDocument.
            translationErrorMessage = errors; 
        }

        /// <summary>
        /// The base settings are applied first, and a base failure is returned at once. Each key
        /// here is optional and skipped when missing or null. A value that is not a boxed bool,
        /// such as the string "true", fails the cast and marks the result failed, but later keys
        /// are still processed and a later failure's message replaces an earlier one.
        /// </summary>
        public override IOutputArgs SetNamedOptions(ListDictionary optionSettings)
        {
            IOutputArgs args = base.SetNamedOptions(optionSettings);
            if (!args.Success)
            {
                return args;
            }

            // The one export key sets the export options; the two import keys below set the import
            // options.
            if (optionSettings["Selmevex.Core.CadAdapter.Export.RunImportDiagnostics"] != null)
            {
                try
                {
                    GetSWAdvancedExportOptions().RunImportDiagnostics =
                        (bool)optionSettings["Selmevex.Core.CadAdapter.Export.RunImportDiagnostics"];
                }
                catch (Exception ex)
                {
                    args.Success = false;
                    args.ErrorMessage = "Selmevex.Core.CadAdapter.Export.RunImportDiagnostics has bad setting: " + ex;
                }
            }
            if (optionSettings["Selmevex.Core.CadAdapter.Import.GeneratePdfForTitleBlock"] != null)
            {
                try
                {
                    GetSWAdvancedImportOptions().GeneratePdfForTitleBlock =
                        (bool)optionSettings["Selmevex.Core.CadAdapter.Import.GeneratePdfForTitleBlock"];
                }
                catch (Exception ex)
                {
                    args.Success = false;
                    args.ErrorMessage = "Selmevex.Core.CadAdapter.Import.GeneratePdfForTitleBlock has bad setting: " + ex;
                }
            }
            if (optionSettings["Selmevex.Core.CadAdapter.Import.GeneratePdfForBillOfMaterials"] != null)
            {
                try
                {
                    GetSWAdvancedImportOptions().GeneratePdfForBillOfMaterials =
                        (bool)optionSettings["Selmevex.Core.CadAdapter.Import.GeneratePdfForBillOfMaterials"];
                }
                catch (Exception ex)
                {
                    args.Success = false;
                    args.ErrorMessage =
                        "Selmevex.Core.CadAdapter.Import.GeneratePdfForBillOfMaterials has bad setting: " + ex;
                }
            }
            return args;
        }

        private SWAdvancedImportOptions GetSWAdvancedImportOptions()
        {
            return importOptions;
        }

        /// <summary>
        /// Returns the same shared instance that GetImportPreferences returns.
        /// </summary>
        public override ImportOptions GetImportOptions()
        {
            return GetSWAdvancedImportOptions();
        }

        public SWAdvancedImportOptions GetImportPreferences()
        {
            return GetSWAdvancedImportOptions();
        }

        private SWAdvancedExportOptions GetSWAdvancedExportOptions()
        {
            return exportOptions;
        }

        public SWAdvancedExportOptions GetExportPreferences()
        {
            return GetSWAdvancedExportOptions();
        }

        /// <summary>
        /// Service method that returns the root assembly OnReadDocument ensured exists before the
        /// translator started.
        /// </summary>
        public ICadAssembly GetCadAssembly()
        {
            return currentDocument.GetProduct().RootAssembly;
        }

        /// <summary>
        /// The body is empty, so a call has no effect beyond the service exchange itself.
        /// </summary>
        public void KeepSessionAlive()
        { }
    }
}
