/*
 * Imports an NX part file by running an external translator process that writes a JT file into a
 * per-process temp folder, then parsing that JT file into the CAD document. ReadNXDocument
 * redirects UGII_TMP_DIR to a fresh per-run folder, adjusts the import preferences, and calls
 * TranslateNXFile, retrying once with DeleteComponentsWithEmptyReferenceSets turned off. It then
 * merges the JT parse report into the translator report and always removes temp files and restores
 * UGII_TMP_DIR. StartNXOpenApplication sets NX environment variables and PATH, then launches the
 * NX host executable with the translator as its first argument and blocks until it exits. The
 * INXAdvancedFormatService members store the maps they receive in fields, each replacing the
 * previous field value.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Configuration;
    using System.Data;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.Text;
    using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Formats;
    using Selmevex.Core.Framework.Kernel;
    using Selmevex.Core.Framework.Preferences;
    using Selmevex.Core.Framework.Utility;
    using Microsoft.Extensions.Logging;

    public partial class NXAdvancedFormat : Selmevex.Core.Component.Cad.Implementation.Formats.CadFileFormat, INXAdvancedFormatService
    {
        /// <summary>
        /// Returns the result of the JT parse on success, or a failed IOutputArgs carrying a mapped
        /// or exception-derived message. The tempProcessFolderPath it sets here is also the working
        /// directory StartNXOpenApplication gives the translator process, so this method has to run
        /// first.
        /// </summary>
        protected IOutputArgs ReadNXDocument(string fileName, ref ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
        {
            // Per-process folder, e.g. with process id 4120 this is tempFolderPath + "4120" +
            // separator, so concurrent processes don't share temp files.
            this.tempProcessFolderPath = tempFolderPath + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + Path.DirectorySeparatorChar;

            // Example: fileName "C:\parts\bracket.prt" gives tempFolder "...\4120\bracket.prt" (a
            // folder named with the extension) and tempSaveLoc "...\4120\bracket.prt\bracket.jt",
            // the JT path both TranslateNXFile and ReadJTFileAndPostProcess use.
            string tempFolder = tempProcessFolderPath + Path.GetFileName(fileName);
			string tempSaveLoc = tempFolder + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(fileName) + ".jt";

            // define the standard NX log file name that will be generated during translation, and then renamed at the end of translation.
            string standardNXLogFileName = Path.GetFileNameWithoutExtension(fileName);

            // Cache the current value of UGII_TMP_DIR for later use.

            string curr_UGII_TMP_DIR = Environment.GetEnvironmentVariable("UGII_TMP_DIR");

            {
                // Fallback order is the current UGII_TMP_DIR first, then TMP; whichever is chosen
                // becomes the parent of the per-run log folder.
                string ugiiTmpDirToUse = curr_UGII_TMP_DIR;

                // Environment changes made in this process are inherited by child processes
                // started later, so the translator sees this value; the finally block does not
                // restore it.
                Environment.SetEnvironmentVariable("UGII_ALLOW_NGC_IN_UGOPEN", "yes");

                if (string.IsNullOrEmpty(ugiiTmpDirToUse) || !Directory.Exists(ugiiTmpDirToUse))
                {
                    // wasn't defined, or set to dead directory ...lets see if TMP still exists...
                    logger.Log(LogLevel.Information, "UGII_TMP_DIR was undefined or did not exist -- using TMP directory " + ugiiTmpDirToUse + " instead");

                    ugiiTmpDirToUse = Environment.GetEnvironmentVariable("TMP");

                }

                // This throw happens before the try block, so the exception reaches the caller
                // directly and no temp cleanup runs; UGII_TMP_DIR has not been changed yet at this
                // point.
                if (string.IsNullOrEmpty(ugiiTmpDirToUse) || !Directory.Exists(ugiiTmpDirToUse))
                {
                    // don't know where to find the logfile now! abort!:
                    logger.Log(LogLevel.Critical, "Failed to find TMP - cannot rename " + standardNXLogFileName + ".log");

                    throw new Exception("both TMP and UGII_TMP_DIR are undefined -- nowhere to store NX logfile");
                }

                // Use a unique subfolder per run so that NX writes a fresh logfile.
                string uniqueSubfolderForCurrentRunLogDirectory = ugiiTmpDirToUse + Path.DirectorySeparatorChar + standardNXLogFileName + "_" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "_LOG";

                // Example: parent "C:\Temp", name "bracket", pid 4120 gives
                // "C:\Temp\bracket_4120_LOG"; if a plain file already has that name, the loop
                // tries "bracket_4120_1_LOG", "bracket_4120_2_LOG" and so on until neither a file
                // nor a folder uses it. An existing folder with the first name is reused without a
                // suffix.
                if (File.Exists(uniqueSubfolderForCurrentRunLogDirectory))
                {
                    // numDuplicateFilenames is a field, so it is reset before each suffix search.
                    numDuplicateFilenames = 0;
                    while (File.Exists(uniqueSubfolderForCurrentRunLogDirectory) || Directory.Exists(uniqueSubfolderForCurrentRunLogDirectory))
                    {
                        numDuplicateFilenames++;

                        uniqueSubfolderForCurrentRunLogDirectory = ugiiTmpDirToUse + Path.DirectorySeparatorChar + standardNXLogFileName
                                                                    + "_" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)
                                                                    + "_" + numDuplicateFilenames.ToString(CultureInfo.InvariantCulture) + "_LOG";
                    }
                }

					logger.Log(LogLevel.Debug, "Setting UGII_TMP_DIR to " + uniqueSubfolderForCurrentRunLogDirectory);

					// CreateDirectory does nothing if the folder already exists, and the variable
					// is set only afterwards, so NX is never pointed at a missing folder.
					Directory.CreateDirectory(uniqueSubfolderForCurrentRunLogDirectory);
					Environment.SetEnvironmentVariable("UGII_TMP_DIR", uniqueSubfolderForCurrentRunLogDirectory);
            }

            this.logger.Log(LogLevel.Debug, "allowDebugPrint: " + ShouldWriteToDebugFile().ToString());
            
            // Defaults to failure; only a successful translation followed by a successful JT parse
            // replaces it with Success true.
            IOutputArgs outputArgs = new CoreOutputArgs();
            outputArgs.Success = false;

            // This early return is outside the try, so the finally block does not run on this path
            // and UGII_TMP_DIR keeps pointing at the per-run folder.
            if (!CreateTempFolder(tempFolder))
            {
                outputArgs.ErrorMessage = "Could not create storage for temp files";
                return outputArgs;
            }

            // The as cast yields null for preferences of any other type, and then the preference
            // adjustments and the retry below are skipped.
            nxAdvImportPrefs = importPreferences as NXAdvancedFileFormatImportPreferences;

            try
            {
                string curr_SPLM_LICENSE_SERVER = Environment.GetEnvironmentVariable("SPLM_LICENSE_SERVER");

                this.logger.Log(LogLevel.Information, "Current license server: " + curr_SPLM_LICENSE_SERVER);

                if (nxAdvImportPrefs != null)
                {
                    // When tables and legacy PMI are enabled but no supplemental geometry scope
                    // was chosen, the PMI scope is borrowed so that geometry is imported. The flag
                    // records that this geometry was added only for composite PMIs and must be
                    // deleted once they exist.
                    if (!nxAdvImportPrefs.DisableTablesAndLegacyPMI)
                    {
                        if (nxAdvImportPrefs.SupplementalGeometryImportScope == EScope.None)
                        {
                            nxAdvImportPrefs.SupplementalGeometryImportScope = nxAdvImportPrefs.PmiImportScope;
                            // Each change is applied to both the preferences object and
                            // nxAdvancedImportOptions, because GetNXAdvancedImportOptions returns
                            // the latter and the two must agree.
                            nxAdvancedImportOptions.SupplementalGeometryImportScope = nxAdvImportPrefs.PmiImportScope;
                            needToDeleteSupplementalGeometryAfterCompositePMIsAreCreated = true;
                        }
                    }

                    if(nxAdvImportPrefs.ImportCutViews)
                    {
                        // Cut views force MergeBodies off in both places, whatever the user chose.
                        nxAdvImportPrefs.MergeBodies = false;
                        nxAdvancedImportOptions.MergeBodies = false;
                    }

                    this.logger.Log(LogLevel.Debug, "setting DeleteComponentsWithEmptyReferenceSets to true");
                    // The first attempt always runs with empty-reference-set components deleted;
                    // only the retry turns this off.
                    nxAdvImportPrefs.DeleteComponentsWithEmptyReferenceSets = true;
                    nxAdvancedImportOptions.DeleteComponentsWithEmptyReferenceSets = true;
                }

                #region NXPrim to Prim

                logger.Log(LogLevel.Information, "File to translate: " + fileName + " Exists? " + File.Exists(fileName) );
                progressTracker.SetStatus("Reading NX data...");
                // call translator
                this.logger.Log(LogLevel.Information, "Attempting first Translation");
                outputArgs = TranslateNXFile(Path.GetFullPath(fileName), tempFolder, tempSaveLoc);

                //  if we failed on first translation, retry once without removing empty reference sets.
                if (!outputArgs.Success  && nxAdvImportPrefs != null)
                {
                    this.logger.Log(LogLevel.Warning, "Failed Translation once.");

                    // Before the retry the temp folder is wiped and recreated and the translation
                    // service cleaned up, so the second attempt does not see files left by the
                    // first.
                    DeleteTempFolder();

                    CreateTempFolder(tempFolder);

                    CleanUpTranslationService();

                    this.logger.Log(LogLevel.Information, "setting DeleteComponentsWithEmptyReferenceSets to false" );
                    nxAdvImportPrefs.DeleteComponentsWithEmptyReferenceSets = false;
                    nxAdvancedImportOptions.DeleteComponentsWithEmptyReferenceSets = false;

                   this.logger.Log(LogLevel.Information, "Attempting Second Translation");
                   outputArgs = TranslateNXFile( Path.GetFullPath( fileName ), tempFolder, tempSaveLoc );
                   if(!outputArgs.Success)
                   {                        
                       this.logger.Log(LogLevel.Error, "Failed Translation twice.");
                   }
                }//end translator call
                #endregion

                // Failure messages are mapped by substring; any other message is returned
                // unchanged. This return is inside the try, so the finally cleanup still runs.
                if (!outputArgs.Success)
                {
                    if (outputArgs.ErrorMessage.Contains("Update undo happened."))
                    {
                        outputArgs.ErrorMessage = "\nYour model appears to contain parts which are out of date.\n"
                                                + "We recommend that the model be loaded into NX after setting NX's \"load fully\" "
                                                + "option to ensure that the entire model is loaded and save the model.  "
                                                + "Re-load the saved model into NX and verify that there are no \"Parent feature "
                                                + "failed to update\" errors during load.\n\nOnce this has been achieved, try loading "
                                                + "the model into Core Workstation again";
                    }
                    else if (outputArgs.ErrorMessage.Contains("NX License Error:  License server system does not support this feature. [ -18 ]"))
                    {
                        outputArgs.ErrorMessage = "NX License Error:  The license appears to be in use.";
                    }

                    return outputArgs;
                }
                // The report is fetched before the JT parse; the report fetched again under the
                // same id after parsing is treated as a new one, removed, and folded into this
                // one.
                Selmevex.Core.Framework.Documents.ImportExportReport translatorReport = cadDocument.GetImportExportReport(importActionId);

                #region Parse JT File

                // parse jt file into the document
                progressTracker.SetStatus("Processing NX data...");

                // outputArgs is replaced by the parse result, so a failed parse returns failure
                // even though translation succeeded.
                outputArgs = this.ReadJTFileAndPostProcess(cadDocument, tempSaveLoc, importActionId, nxAdvImportPrefs, progressTracker);
                progressTracker.SetStatus("Finishing up...");

                ImportExportReport jtParseReport = cadDocument.GetImportExportReport(importActionId);

                // remove the new report in the document
                cadDocument.RemoveImportExportReport(jtParseReport);

                // Each '\n'-separated piece becomes one log line, e.g. "a\nb" gives two AddLogLine
                // calls; a trailing newline adds one empty line.
                foreach (string s in jtParseReport.Log.Split(new char[] { '\n' }))
                {
                    translatorReport.AddLogLine(s);
                }

                // add the modified report back up
                cadDocument.AddImportExportReport(translatorReport);

                #endregion
            }
            catch (Exception e)
            {
                
                // Any exception after the temp folder exists ends here and becomes a failed result
                // with this troubleshooting checklist appended to the exception message.
                string message = "The following checklist may be useful for using NX to determine what went wrong:\n";
                message += "\t* Are there any bad PMI associations?(i.e. 'Update Geometry, Expressions and PMI')\n"
                           + "\t* Can the model be regenerated (i.e. 'Update All') without errors?\n"
                           + "\t* Run 'Examine Geometry' command to check for geometry errors \n"
                           + "\t   (look at the info report once it runs; use appropriate 'highlight' to locate bad geometry)";

                outputArgs.Success = false;
                outputArgs.ErrorMessage = "\nWhile reading the above NX file, the following exception occurred: " + e.Message + " \n\n" + message;

                this.logger.Log(LogLevel.Critical, outputArgs.ErrorMessage);
                this.logger.Log(LogLevel.Critical, e.StackTrace);
            }
            finally
            {
                // Runs on success, failure and exception alike: temp files are removed and the
                // translation service cleaned up before UGII_TMP_DIR is restored.
                this.DeleteTempFolder();

                CleanUpTranslationService();

                // Restored only when it had a non-empty value before; otherwise the variable keeps
                // pointing at the per-run log folder for the rest of the process.
                if (!string.IsNullOrEmpty(curr_UGII_TMP_DIR))
                {
                     this.logger.Log(LogLevel.Debug, "Resetting UGII_TMP_DIR to " + curr_UGII_TMP_DIR);
                    Environment.SetEnvironmentVariable("UGII_TMP_DIR", curr_UGII_TMP_DIR);

                    string confirmation_currentUG_TMP_DIR = Environment.GetEnvironmentVariable("UGII_TMP_DIR");
                    this.logger.Log(LogLevel.Debug, "Check: curr_UGII_TMP_DIR = " + confirmation_currentUG_TMP_DIR );
                }
            }

            return outputArgs;
        }

        /// <summary>
        /// Sets the NX variables from nxBaseDirectory and returns the PATH value from before the
        /// change so the caller can restore it. The root is "UGII" if it holds run_managed.exe;
        /// otherwise "NXBIN" if it holds run_managed.exe or run_dotnet_nxopen.exe; otherwise it
        /// throws.
        /// </summary>
        private string SetupUGEnvironmentVariables(string jtFolderPath)
        {
            Environment.SetEnvironmentVariable("UGII_BASE_DIR", nxBaseDirectory);
            string nxRootDir = Path.Combine(nxBaseDirectory, "UGII");
            if ((!System.IO.File.Exists(Path.Combine(nxRootDir, "run_managed.exe"))))
            {
                // NX root now without UGII...
                nxRootDir = Path.Combine(nxBaseDirectory, "NXBIN");

                if ((!System.IO.File.Exists(Path.Combine(nxRootDir, "run_managed.exe"))) && (!System.IO.File.Exists(Path.Combine(nxRootDir, "run_dotnet_nxopen.exe"))))
                {
                    throw new System.Exception("Couldn't set up nxRootDir");
                }
            }
            Environment.SetEnvironmentVariable("UGII_ROOT_DIR", nxRootDir);

            // The value is read back so the log shows what the environment actually holds.
            nxRootDir = Environment.GetEnvironmentVariable("UGII_ROOT_DIR");
            this.logger.Log(LogLevel.Debug, "UGII_ROOT_DIR: " + nxRootDir);

            // Enable NX Annotations translation
            Environment.SetEnvironmentVariable("UGII_PV_TRANS_MODEL_ANN", "1");
            // The tessellation config and load options files are taken from the JT output folder,
            // so they must exist there before the translator starts.
            Environment.SetEnvironmentVariable("UGII_PV_TESS_CONFIG_FILE", Path.Combine(jtFolderPath, "tessUG.config"));
            Environment.SetEnvironmentVariable("JTK_XLATR_ENABLE_PERSISTED_PMI_ID", "1");
            Environment.SetEnvironmentVariable("UGII_LOAD_OPTIONS", Path.Combine(jtFolderPath, "load_options.def"));
            Environment.SetEnvironmentVariable("UGII_ENABLE_NATIVE_MULTICAD", "1");
            Environment.SetEnvironmentVariable("UGII_CREATE_JT_BASE_PARTS", "YES");


            string originalPath = Environment.GetEnvironmentVariable("PATH");
            // The root is prepended with ';', the Windows PATH separator, e.g. "C:\NX\NXBIN" and
            // "C:\Windows" give "C:\NX\NXBIN;C:\Windows". Without a restore, each call would
            // prepend it again.
            string updatedPath = string.Format(CultureInfo.CurrentCulture, "{0};{1}", nxRootDir, originalPath);
            Environment.SetEnvironmentVariable("PATH", updatedPath);
            return originalPath;
        }


        /// <summary>
        /// Success is true unless an exception occurs; the translator's exit code is not read, so
        /// success means only that the process was started and exited.
        /// </summary>
        private IOutputArgs StartNXOpenApplication(string nxFileLocation, string jtFolderPath)
        {
            using (this.logger.BeginScope("StartNXOpenApplication"))
            {
                // Called before the try block, so an exception here leaves this method without the
                // PATH restore.
                var originalPath = this.SetupUGEnvironmentVariables(jtFolderPath);

                string tmp  = Environment.GetEnvironmentVariable("UGII_TMP_DIR");
                logger.Log(LogLevel.Debug, tmp);

                IOutputArgs output = new CoreOutputArgs();
                output.Success = true;
                // Stays -1 until the process has started.
                int translatorProcessId = -1;

                try
                {
                    string nxTranslatorExe = "CoreNXOpenTranslator.exe";
                    string nxTranslatorExeLocation1 = FormatHelpers.nxTranslatorExeLocation;

                    // Search order is UGII\run_managed.exe, then NXBIN\run_managed.exe, then
                    // NXBIN\run_dotnet_nxopen.exe.
                    string tstExePath = Path.Combine(nxBaseDirectory, "UGII", "run_managed.exe");
                    if (!File.Exists(tstExePath))
                    {
                        tstExePath = Path.Combine(nxBaseDirectory, "NXBIN", "run_managed.exe");
                        if (!File.Exists(tstExePath))
                        {
                            //  rather than give up right away, let's try once more for NX 12, which has run_dotnet_nxopen.exe ...
                            tstExePath = Path.Combine(nxBaseDirectory, "NXBIN", "run_dotnet_nxopen.exe");
                            if (!File.Exists(tstExePath))
                            {
                                throw new System.Exception("Couldn't find NX executable");
                            }
                        }

                        float FVersionNumber;

                        // get the most significant number of the file version -- it is used to reject versions of NX earlier than 11.
                        if (!float.TryParse(FileVersionInfo.GetVersionInfo(tstExePath).FileVersion.Split(new char[] {'.'})[0], out FVersionNumber) || FVersionNumber < 11f)
                        {

                            // unparsable or too old file version.
                            logger.Log(LogLevel.Information, "NX Version Number: " + FVersionNumber);

                            throw new System.Exception( "Selmevex no longer supports versions of NX earlier than NX11.");

                        }
                        
                        logger.Log(LogLevel.Information, "NX Version Number: " + FVersionNumber);

                        nxTranslatorExe = "CoreNXOpenTranslator.exe";
                        nxTranslatorExeLocation1 = FormatHelpers.nxTranslatorExeLocation;
                    }

                    // Plain concatenation, so the configured location must end with a directory
                    // separator.
                    string nxTranslatorExeLocation = nxTranslatorExeLocation1 + nxTranslatorExe;

                    logger.Log(LogLevel.Information, "TranslatorExeName: " + nxTranslatorExe);

                    if (!File.Exists(nxTranslatorExeLocation))
                    {
                        logger.Log(LogLevel.Critical, "Translator executable couldn't be found!!" );

                        throw new Exception("Couldn't find translator executable");
                    }

                    // The host executable runs the translator given as its first quoted argument.
                    // The -pid value is this process's id, and -version is the executing
                    // assembly's version.
                    string arguments = string.Format(@"""{0}"" -i ""{1}"" -o ""{2}"" -p ""{3}"" -pid {4} -version {5} -debugFileName {6}", 
                        nxTranslatorExeLocation,
                        nxFileLocation, 
                        jtFolderPath,
                        nxBaseDirectory,
                        Process.GetCurrentProcess().Id,
                        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version,
                        processDebugFileName);

                    logger.Log(LogLevel.Debug, " defining translatorProcess " + arguments + " executablePath: " + tstExePath);

                    // The shell is not used and no window is shown; the working directory is the
                    // per-process temp folder that ReadNXDocument set.
                    Process translatorProcess = new Process
                    {
                        StartInfo =
                        {
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Arguments = arguments,
                            UseShellExecute = false,
                            FileName = tstExePath,
                            WorkingDirectory = tempProcessFolderPath                                                                                            
                        }
                    };

                    logger.Log(LogLevel.Debug, " Start translatorProcess" );
                    // WaitForExit has no timeout, so this call blocks until the translator ends.
                    translatorProcess.Start();
                    translatorProcessId = translatorProcess.Id;
                    logger.Log(LogLevel.Debug, "TranslatorProcessId: " + translatorProcessId.ToString());

                    // wait until the process is completed.
                    translatorProcess.WaitForExit();

                    logger.Log(LogLevel.Debug, " exit translatorProcess"  );
                }
                catch (Exception e)
                {
                    logger.Log(LogLevel.Error, "translatorProcess error: " + e.Message);
                    output.Success = false;
                    output.ErrorMessage = "An error occurred when starting NXOpen application. " + e.Message;
                }
                finally
                {
                    // Runs on every path, killing any child processes left under the translator's
                    // id, and then puts back the PATH value returned by
                    // SetupUGEnvironmentVariables.
                    ProcessUtility.KillChildProcessesIfRunning((uint)translatorProcessId);

                    if (!string.IsNullOrEmpty(originalPath))
                    {
                        Environment.SetEnvironmentVariable("PATH", originalPath);
                    }
                }

                return output;
            }
        }

        /// <summary>
        /// Only ".prt" files are offered to this format.
        /// </summary>
        public override string[] GetImportSupportedFileExtensions()
        {
            return new string[] { ".prt" };
        }

        public override string GetPopularName()
        {
            return "NX Advanced MBD";
        }

        public sealed override int ReadBit
        {
            get { return 56; }
        }

        public sealed override int WriteBit
        {
            get { return 512; }
        }

        /// <summary>
        /// Reads the first text line of the file and accepts it unless the line starts with "#UGC",
        /// e.g. "#UGC 1.0" is rejected. An empty file (null line) or a first line of three or fewer
        /// characters is accepted. Errors opening the file propagate.
        /// </summary>
        protected override bool OnCanHandleImportFile(string fileName)
        {
            string firstLine = null;
             bool fIsUGC = false;

            using (StreamReader sr = File.OpenText(fileName))
            {
                firstLine = sr.ReadLine();

                // Length greater than 3 guarantees indices 0 to 3 exist before they are compared.
                if (firstLine != null && firstLine.Length > 3)
                {
                    
                    //  #UGC is the first four characters of the first line of a .PRT that NX cannot handle...
                    fIsUGC = (((firstLine[0] == '#') && (firstLine[1] == 'U') && (firstLine[2] == 'G') && (firstLine[3] == 'C')));
                }

            }

            return !fIsUGC;
        }

        /// <summary>
        /// ReadNXDocument casts the preferences to this type; preferences of any other type make
        /// that cast null.
        /// </summary>
        protected override ICoreApplicationSettings CreateImportPreferences()
        {
            return new NXAdvancedFileFormatImportPreferences();
        }

        /// <summary>
        /// Returns the shared options instance, not a copy, so the changes ReadNXDocument makes are
        /// visible to every caller; the value is also written to the console.
        /// </summary>
        public NXAdvancedImportOptions GetNXAdvancedImportOptions()
        {
            Console.WriteLine("In GetNXAdvancedImportOptions :: DeleteComponentsWithEmptyReferenceSets = " + nxAdvancedImportOptions.DeleteComponentsWithEmptyReferenceSets.ToString());
            return nxAdvancedImportOptions;
        }

        public override ImportOptions GetImportOptions()
        {
            return GetNXAdvancedImportOptions();
        }

        /// <summary>
        /// Like each Add method below that takes a whole map, this replaces the field with a new
        /// dictionary built from the argument. Only the outer map is copied; inner lists and
        /// dictionaries stay shared with the caller, and a null map throws.
        /// </summary>
        public void AddCustomNames(Dictionary<uint, NXCustomNameInfo> customNamesMap)
        {
            this.logger.Log(LogLevel.Trace, "AddCustomNames " + customNamesMap.Count.ToString());
            this.cadIdToCustomNameMap = new Dictionary<uint, NXCustomNameInfo>(customNamesMap);
        }

        public void AddWireFrameGeometry(Dictionary<uint, List<NXWireFrameGeometryInfo>> componentIdToWireFrameMap)
        {
            this.componentIdToWireFrameGeometryMap = new Dictionary<uint, List<NXWireFrameGeometryInfo>>(componentIdToWireFrameMap);
        }

        public void AddCutViewInfo(Dictionary<uint, NXCutViewInfo> cutViewsMap)
        {
            this.viewIdToCutViewsMap = new Dictionary<uint, NXCutViewInfo>(cutViewsMap);
        }

        public void AddViewXYClips(Dictionary<uint, NXViewXYClips> viewsMap)
        {
            this.viewIdToXYClipsMap = new Dictionary<uint, NXViewXYClips>(viewsMap);
        }

        public void AddPmiAssociations(Dictionary<uint, List<NXAssociatedEntityInfo>> associationInfoMap)
        {
            this.componentIdToAssociationInfos = new Dictionary<uint, List<NXAssociatedEntityInfo>>(associationInfoMap);
        }

        public void AddPmiAttributes(Dictionary<uint, Dictionary<string, string>> pmiAttributesInfoMap)
        {
            this.pmiAttributesMap = new Dictionary<uint, Dictionary<string, string>>(pmiAttributesInfoMap);
        }

        public void AddComponentAttributes(Dictionary<uint, Dictionary<string, string>> compAttributesMap)
        {
            this.componentAttributesMap = new Dictionary<uint, Dictionary<string, string>>(compAttributesMap);
        }

        public void AddPartLists(Dictionary<uint, Collection<DataTable>> componentIdToPartListsMap)
        {
            this.componentToPartListsMap = new Dictionary<uint, Collection<DataTable>>(componentIdToPartListsMap);
        }

        /// <summary>
        /// Dictionary.Add throws if the same component already has an entry for this view name;
        /// duplicate entries inside the array collapse in the HashSet.
        /// </summary>
        public void AddArrayOfHideShowStatesForViews(uint componentId, string viewName, NXViewHideShowInfo[] visibleEntities)
        {
            Dictionary<string, HashSet<NXViewHideShowInfo>> viewIdToHideShowStateMap;
            if (!this.componentToViewsMap.TryGetValue(componentId, out viewIdToHideShowStateMap))
            {
                viewIdToHideShowStateMap = new Dictionary<string, HashSet<NXViewHideShowInfo>>();
                this.componentToViewsMap.Add(componentId, viewIdToHideShowStateMap);
            }
            // We expect each componentId to have only one visibleEntityMap per viewName
            viewIdToHideShowStateMap.Add(viewName, new HashSet<NXViewHideShowInfo>(visibleEntities));
        }

        /// <summary>
        /// Unlike AddArrayOfHideShowStatesForViews, this merges: the component and view entries are
        /// created on first use, and later calls add to the same set, where equal entries are
        /// stored once.
        /// </summary>
        public void AddHideShowStatesForViews(uint componentId, string viewName, NXViewHideShowInfo visibleEntityInfo)
        {
            Dictionary<string, HashSet<NXViewHideShowInfo>> viewIdToHideShowStateMap;
            if (!this.componentToViewsMap.TryGetValue(componentId, out viewIdToHideShowStateMap))
            {
                viewIdToHideShowStateMap = new Dictionary<string, HashSet<NXViewHideShowInfo>>();
                this.componentToViewsMap.Add(componentId, viewIdToHideShowStateMap);
            }
            HashSet<NXViewHideShowInfo> viewVisiblePmis;
            if (!viewIdToHideShowStateMap.TryGetValue(viewName, out viewVisiblePmis))
            {
                viewVisiblePmis = new HashSet<NXViewHideShowInfo>();
                viewIdToHideShowStateMap.Add(viewName, viewVisiblePmis);
            }
            viewVisiblePmis.Add(visibleEntityInfo);
        }

        public void AddComponentIdToViewNameToGlobalViewNameMap(Dictionary<uint, Dictionary<string, string>> componentIdToViewIdToGlobalViewName)
        {
            this.componentIdToViewNameToGlobalViewNameMap = new Dictionary<uint, Dictionary<string, string>>(componentIdToViewIdToGlobalViewName);
        }

        /// <summary>
        /// Only stores the message in assemblyLoadErrorMessage; nothing else here reads it.
        /// </summary>
        public void ReportImportErrors(string importErrorMessage)
        {
            assemblyLoadErrorMessage = importErrorMessage;
        }

        #region INXAdvancedFormatService Members
        public NXAdvancedImportOptions GetImportPreferences() 
        {
            return GetNXAdvancedImportOptions();
        }

        /// <summary>
        /// Has no body, so a call changes no state.
        /// </summary>
        public void KeepSessionAlive()
        {
        }

        public void ReportNXVersion(String nxVersion)
        {
            // Stored upper-cased with the current culture, e.g. "nx 12" becomes "NX 12"; a null
            // argument throws.
            this.NXVersion = nxVersion.ToUpper();
            logger.Log(LogLevel.Information, "NX version: " + NXVersion);
        }

        public void AddMissingPmiIds(Dictionary<uint, List<NXPmiWithMissingIdInfo>> componentIdToMissingPmiIdMap)
        {
            this.componentIdToMissingPmiIdsMap = new Dictionary<uint, List<NXPmiWithMissingIdInfo>>(componentIdToMissingPmiIdMap);
        }

        public void AddCompositePMIs(Dictionary<uint, Dictionary<string, CompositePMI>> componentIdToCompositeNameAndCompositeMap)
        {
            this.componentIdToAnnotationNameToCompositeMap = new Dictionary<uint, Dictionary<string, CompositePMI>>(componentIdToCompositeNameAndCompositeMap);
        }
        public void AddEntityIdToOriginalName(Dictionary<uint, string> entityIdToOriginalNameDictionary)
        {
            this.entityIdToOriginalName = new Dictionary<uint, string>(entityIdToOriginalNameDictionary);

            logger.Log(LogLevel.Trace,"entityIdToOriginalName has " + entityIdToOriginalName.Count.ToString() + " entries");
        }

        public void AddNonGeometricComponentIds(HashSet<uint> nonGeometricComponentIds)
        {
            this.nonGeometricCadIds = new HashSet<uint>(nonGeometricComponentIds);
        }

        #endregion

        /// <summary>
        /// Appends one "name = value" line in which any scope other than EScope.None counts as
        /// true, e.g. ("X", EScope.None) gives "X = false".
        /// </summary>
        private static void UpdatePmiPreference(StringBuilder sb, string pmiName, EScope pmiScope)
        {
            sb.AppendFormat("{0} = {1}", pmiName, pmiScope == EScope.None ? "false" : "true");
            sb.AppendLine();
        }

        /// <summary>
        /// Appends one "name = true" or "name = false" line for a boolean option.
        /// </summary>
        private static void UpdateMergePreference(StringBuilder sb, string mergeOptionName, bool mergeOption)
        {
            sb.AppendFormat("{0} = {1}", mergeOptionName, mergeOption ? "true" : "false");
            sb.AppendLine();
        }
    }
}
