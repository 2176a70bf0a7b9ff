/*
 * Provides the JT file format adapter: two settings classes hold user-scoped JT import and export
 * preferences, and JtFileFormat reads and writes JT documents. A read or write first checks
 * licences, then builds a translation logger and either hands the file to the interop translator
 * or calls JtOpen in this process. In the in-process read, JtOpen fills a fresh local document
 * whose assembly, temporary data and reports are then moved into the caller's proxy document.
 * After any read, occurrence override colours left as temporary data on the document are applied
 * to its product. SetNamedOptions changes the shared option objects by preference-key string, and
 * both read paths and the in-process write use those objects.
 */
using Selmevex.Core.CadUtilities.IntegrationSupport;
using Selmevex.Core.CadUtilities.NX;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;


namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    #region CoreApplicationSettings Classes

    /// <summary>
    /// Each export preference reads and writes the base settings indexer under its own property
    /// name and casts the stored object back. The PreferenceKey attribute gives the external key,
    /// and DefaultSettingValue gives the text of the initial value.
    /// </summary>
    public class JtFileFormatExportPreferences : CoreApplicationSettings
    {
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.ConcealNames")]
        [Category("JT Export Preferences")]
        [DisplayName("Conceal Names")]
        [Description("Entity names may be concealed. If checked, blank names are written to the file.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        public bool ExportConcealNames
        {
            // The indexer key must match the property name, and the cast assumes the store holds a
            // bool.
            get { return (bool)this["ExportConcealNames"]; }
            set { this["ExportConcealNames"] = value; }
        }

        /// <summary>
        /// Its key is the same string that SetNamedOptions checks, but SetNamedOptions writes the
        /// parsed value to JtExportOptions, not to this settings object.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Jt.ExportType")]
        [Category("JT Export Preferences")]
        [DisplayName("Export Type")]
        [Description("Option to export as a single, 'monolithic' JT file, or as a particular hierarchy of JT files.")]
        [DefaultSettingValue("Monolithic")]
        [UserScopedSetting]
        public EJtExportType ExportType
        {
            get { return (EJtExportType)this["ExportType"]; }
            set { this["ExportType"] = value; }
        }
    }

    /// <summary>
    /// Import preferences follow the same pattern: each property reads and writes the base indexer
    /// under its own name and casts the stored value.
    /// </summary>
    public class JtFileFormatImportPreferences : CoreApplicationSettings
    {
        /// <summary>
        /// Holds the same key as the PreferenceKey on AttributeImportScope, so callers can name
        /// that setting without repeating the literal.
        /// </summary>
        public const String AttributeImportScopeKey = "Selmevex.Core.CadAdapter.Import.AttributesScope";

        /// <summary>
        /// Defaults to MeshOnly. EnumDescriptionConverter supplies the display text for the enum
        /// values, and SetNamedOptions can override the same key on JtImportOptions.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.Jt.LoadGeometryType")]
        [Category("JT Import Preferences")]
        [DisplayName("Read Geometry Data")]
        [Description("Option to read only the Brep data, or only the mesh data, or a mixture (part Brep data is read if available, otherwise mesh data is read).")]
        [DefaultSettingValue("MeshOnly")]
        [UserScopedSetting, TypeConverter(typeof(EnumDescriptionConverter))]
        public ELoadGeometryType LoadGeometryType
        {
            get { return (ELoadGeometryType)this["LoadGeometryType"]; }
            set { this["LoadGeometryType"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Import.PmiScope")]
        [Category("JT Import Preferences")]
        [DisplayName("Import GD&T")]
        [Description("Specifies whether to import GD&T data from top level component or all components or none.")]
        [DefaultSettingValue("TopLevel")]
        [UserScopedSetting]
        public EScope PmiImportScope
        {
            get { return (EScope)this["PmiImportScope"]; }
            set { this["PmiImportScope"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Import.AttributesScope")]
        [Category("JT Import Preferences")]
        [DisplayName("Import Attributes")]
        [Description("Specifies whether to import attributes data from top level component or all components or none.")]
        [DefaultSettingValue("All")]
        [UserScopedSetting]
        public EScope AttributeImportScope
        {
            get { return (EScope)this["AttributeImportScope"]; }
            set { this["AttributeImportScope"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Import.PreserveImportedAttributeNames")]
        [Category("JT Import Preferences")]
        [DisplayName("Preserve Top-Level Attribute Names")]
        [Description("Enable this option to preserve the names of imported top-level attributes if child components contain attributes of the same name and a different attribute type. In an assembly, components may have attributes that share the same name but may have different data types due to attribute schema changes over the lifecycle of a product where an attribute data type may be changed from (for example) Float to String. This option is disabled by default.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        public bool PreserveImportedAttributeNames
        {
            get { return (bool)this["PreserveImportedAttributeNames"]; }
            set { this["PreserveImportedAttributeNames"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope")]
        [Category("JT Import Preferences")]
        [DisplayName("Import Supplemental Geometry")]
        [Description("Specifies whether to import supplemental geometry data (e.g. datum planes, coord systems) from top level component or all components or none.")]
        [DefaultSettingValue("TopLevel")]
        [UserScopedSetting]
        public EScope SupplementalGeometryImportScope
        {
            get { return (EScope)this["SupplementalGeometryImportScope"]; }
            set { this["SupplementalGeometryImportScope"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Import.DifferentiateMeshFacesByFeature")]
        [Category("JT Import Preferences")]
        [DisplayName("Subdivide Mesh Faces By Shape")]
        [Description("Mesh faces may be subdivided by their shape into a set of more granular mesh faces.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        public bool DifferentiateMeshFacesByFeature
        {
            get { return (bool)this["DifferentiateMeshFacesByFeature"]; }
            set { this["DifferentiateMeshFacesByFeature"] = value; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Import.ExpandAssembliesToTree")]
        [Category("JT Import Preferences")]
        [DisplayName("Expand multiply-instanced assemblies")]
        [Description("Multiply-instanced assemblies may be expanded into singly-instanced copies to ease some restructuring operations.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        public bool ExpandAssembliesToTree
        {
            get { return (bool)this["ExpandAssembliesToTree"]; }
            set { this["ExpandAssembliesToTree"] = value; }
        }
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.RepairMeshData")]
        [Category("JT Import Preferences")]
        [DisplayName("Repair Mesh Data")]
        [Description("Repairs disjoint mesh vertices.")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        public bool RepairMeshData
        {
            get { return (bool)this["RepairMeshData"]; }
            set { this["RepairMeshData"] = value; }
        }
        /// <summary>
        /// The setter stores the value as given, with no clamping, unlike AngleTolerance. A value
        /// of 0 turns the constraint off. RefreshProperties.All makes a property grid re-read every
        /// property after an edit.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.ChordHeight")]
        [Category("JT Import Preferences")]
        [DisplayName("Chord Height")]
        [Description("Maximum Chord Height specified in millimeters, smaller values give finer tessellation.  Be careful, setting this value too small for your model could result in extremely large tessellation sizes.\r\nSet to 0 to disable this constraint")]
        [DefaultSettingValue("0")]
        [UserScopedSetting]
        [RefreshProperties(RefreshProperties.All)]
        public float ChordHeight
        {
            get { return (float)this["ChordHeight"]; }
            set { this["ChordHeight"] = value; }
        }
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.AngleTolerance")]
        [Category("JT Import Preferences")]
        [DisplayName("Angle Tolerance")]
        [Description("Maximum angle between two facets in tessellation.  Lower numbers give a more detailed tessellation.\r\nSet to 0 to disable this constraint")]
        [DefaultSettingValue("0")]
        [UserScopedSetting]
        [RefreshProperties(RefreshProperties.All)]
        public float AngleTolerance
        {
            get { return (float)this["AngleTolerance"]; }
            // Clamps to the range 0 to 90 before storing: -5 becomes 0, 120 becomes 90, and 45
            // stays 45.
            set { this["AngleTolerance"] = System.Math.Min(System.Math.Max(value, 0f), 90f); }
        }
    }

    #endregion CoreApplicationSettings Classes
    /// <summary>
    /// Adapts JT files to the CAD document model. It gates reads and writes on licences and routes
    /// each one either to the interop translator process or to JtOpen in this process.
    /// </summary>
    public class JtFileFormat : CadFileFormat, IJtFileFormat
    {
        /// <summary>
        /// Each option object is created once per instance and returned by reference from both
        /// getter pairs. Changes made by SetNamedOptions are therefore seen by the in-process read
        /// and write.
        /// </summary>
        private readonly JtExportOptions exportOptions = new JtExportOptions();
        private readonly JtImportOptions importOptions = new JtImportOptions();
        /// <summary>
        /// These two flags pick the execution path. As initialised, reads and writes go to the
        /// interop process, and the attach prompt in the same-process methods does not show.
        /// </summary>
        private bool DEBUG_OUT_OF_PROCESS = false;
        private bool SPAWN_JT_PROCESS = true;
        /// <summary>
        /// Static, so every instance shares it. SetupLogging opens and then closes it straight
        /// away, which creates the debug file if it is absent.
        /// </summary>
        private static FileStream fileStream;
        /// <summary>
        /// If a file with this name exists, file logging is turned on. Its name is also the
        /// template from which each run's debug file name is built.
        /// </summary>
        const String baseDebugFileName = @"C:\temp\debug_JTFileFormat.txt";
        /// <summary>
        /// Holds the logger built most recently by OnReadDocument or OnWriteDocument.
        /// WriteDocumentSameProcess is public and uses null checks because no logger may have been
        /// built yet.
        /// </summary>
        private IDisposableLogger logger;

        public override FormatId Id => FormatIds.JtFileFormat;


        /// <summary>
        /// Returns the same instance that GetJtExportOptions returns.
        /// </summary>
        public override ExportOptions GetExportOptions()
        {
            return this.exportOptions;
        }


        /// <summary>
        /// Returns the same instance that GetJtImportOptions returns.
        /// </summary>
        public override ImportOptions GetImportOptions()
        {
            return this.importOptions;
        }

        public JtImportOptions GetJtImportOptions()
        {
            return importOptions;
        }

        public JtExportOptions GetJtExportOptions()
        {
            return exportOptions;
        }

        /// <summary>
        /// Refreshes the product's occurrence tree first, then applies any colour map found in the
        /// document's temporary data. Temporary data of any other type, or null, is skipped.
        /// </summary>
        void GetOccurrenceColorsFromTemporaryData(ICadDocument cadDocument)
        {
            // Since we got the Occurrence tree from JT import, set this back into the product.
            cadDocument.GetProduct().RefreshOccurrenceTree();

            var occurrenceOverrideColorMap = cadDocument.UnshelveTemporaryData() as Dictionary<CadDocBreadCrumbPath, Color4f>;
            if (occurrenceOverrideColorMap != null)
            {
                cadDocument.GetProduct().ApplyOccurrenceOverrideColorMap(occurrenceOverrideColorMap);
            }
        }

        /// <summary>
        /// Always adds a console sink at Debug level. A file sink is added only when the marker
        /// file exists; otherwise JTDebugFileName is set to a fixed placeholder.
        /// </summary>
        private IDisposableLogger SetupLogging(string inFileName)
        {
            TranslationLoggerBuilder builder = new TranslationLoggerBuilder();
            builder.Console(Microsoft.Extensions.Logging.LogLevel.Debug);

            if (File.Exists(baseDebugFileName))
            {
                String filename = Path.GetFileNameWithoutExtension(inFileName);
                // The per-run name inserts the process id and the input base name. For process
                // 4120 and input bracket.jt, debug_JTFileFormat.txt becomes
                // debug_JTFileFormat_4120_bracket.txt.
                var debugFileName = baseDebugFileName.Replace("JTFileFormat", "JTFileFormat_" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "_" + filename);
                fileStream = File.OpenWrite(debugFileName);
                fileStream.Close();
                // Environment variables are inherited by child processes started later, so a
                // translator spawned after this call gets the same file name.
                Environment.SetEnvironmentVariable("JTDebugFileName", debugFileName);
                builder.File(Microsoft.Extensions.Logging.LogLevel.Debug, debugFileName, true);
            }
            else
                Environment.SetEnvironmentVariable("JTDebugFileName", "noDebugFile");

            // Build a real logger, based on above sinks and filters
            return builder.Build();
        }

        /// <summary>
        /// Checks IsNXReadLicensed first and ReadLicensed second; either failure returns an error
        /// before any logger is built. The logger is disposed in the finally block even if the read
        /// throws. Colours are applied only when no exception escaped.
        /// </summary>
        protected override IOutputArgs OnReadDocument(string inFileName, ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
        {
            if (!FormatUtility.FormatHelpers.IsNXReadLicensed())
            {
                return new CoreOutputArgs
                {
                    Success = false,
                    ErrorMessage = "The NX translation package is required to use this format. Please contact Selmevex sales to license this component.",
                };
            }

            if (!ReadLicensed)
            {
                return new CoreOutputArgs
                {
                    Success = false,
                    ErrorMessage = "Required license to read JT files could not be obtained."
                };
            }

            IOutputArgs outputArgs;

            var jtLogger = logger = SetupLogging(inFileName);

            try
            {
                if (SPAWN_JT_PROCESS)
                {
                    // Logs the current process id, which identifies the host process in the log.
                    int pid = Process.GetCurrentProcess().Id;
                    logger.Log(Microsoft.Extensions.Logging.LogLevel.Information, "currentProcessId: " + pid.ToString());
                    // The interop path passes the caller's document directly, not a local copy.
                    outputArgs = ReadInteropFile(inFileName, EInteropFormats.JT, cadDocument, importActionId);
                }
                else
                {
                    // Seeds the local document with the caller's highest allocated id, and
                    // AppendLocalDataToProxyDocument later passes the local highest id back. The
                    // report for importActionId is created before the import runs.
                    var localCadDocument = CreateCadDocument(cadDocument.HighestAllocatedId);
                    localCadDocument.GetOrCreateImportExportReport(importActionId);
                    outputArgs = ReadDocumentSameProcess(inFileName, this.GetJtImportOptions(), localCadDocument, importActionId);
                    AppendLocalDataToProxyDocument(cadDocument, localCadDocument);
                }
            }
            finally
            {
                jtLogger?.Dispose();
            }

            GetOccurrenceColorsFromTemporaryData(cadDocument);

            return outputArgs;
        }


        /// <summary>
        /// isDefaultPrefsSet is taken before the import and is true only when the product has no
        /// assemblies yet. A default view is then assigned only after a successful import into such
        /// a product. The options must be JtImportOptions, or the cast throws InvalidCastException.
        /// </summary>
        public IOutputArgs ReadDocumentSameProcess(string inFileName, ImportOptions inImportOptions, ICadDocument cadDocument, int importActionId)
        {
            if (SPAWN_JT_PROCESS == true && DEBUG_OUT_OF_PROCESS == true)
            {
                System.Windows.Forms.MessageBox.Show("please attach to CoreTranslator process");
            }
            bool isDefaultPrefsSet = cadDocument.GetProduct().AssemblyCount == 0;
            var jtImportOptions = (JtImportOptions)inImportOptions;
            IOutputArgs result = JtOpen.ImportJtFile(inFileName, jtImportOptions, cadDocument, importActionId);
            if (result.Success && isDefaultPrefsSet)
            {
                cadDocument.GetProduct().AutoAssignDefaultView();
            }

            // Rebuilds the occurrence tree when the import leaves no root occurrence, whether or
            // not the import succeeded.
            if (cadDocument.GetProduct().RootOccurrence == null)
            {
                cadDocument.GetProduct().RebuildOccurrenceTree();
            }

            return result;
        }

        private static ICadDocument CreateCadDocument(int highestId)
        {
            var localCadDocument = new CadDocument();
            localCadDocument.SetHighestAllocatedId(highestId);
            return localCadDocument;
        }

        /// <summary>
        /// Transfers data only when the local product has a root assembly; otherwise nothing moves,
        /// reports included. Re-shelving the temporary data on the proxy lets
        /// GetOccurrenceColorsFromTemporaryData find the colour map there.
        /// </summary>
        private static void AppendLocalDataToProxyDocument(ICadDocument proxyDocument, ICadDocument localCadDocument)
        {
            if (localCadDocument.GetProduct().RootAssembly != null)
            {
                proxyDocument.AppendAssemblyToProduct(localCadDocument.GetProduct().RootAssembly, localCadDocument.HighestAllocatedId);
                var occurrenceOverrideColorMap = localCadDocument.UnshelveTemporaryData();
                proxyDocument.ShelveTemporaryData(occurrenceOverrideColorMap);
                foreach (ImportExportReport report in localCadDocument.ImportExportReports)
                {
                    proxyDocument.AddImportExportReport(report);
                }
            }
        }

        /// <summary>
        /// documentId is always set to null. Unlike a read, only WriteLicensed is checked here. On
        /// the in-process path the same document is passed as both source and proxy.
        /// </summary>
        protected override IOutputArgs OnWriteDocument(string inFileName, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences, int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            documentId = null;
            IOutputArgs outputArgs = new CoreOutputArgs();

            if (WriteLicensed)
            {
                var jtLogger = logger = SetupLogging(inFileName);

                try
                {
                    if (SPAWN_JT_PROCESS)
                    {
                        outputArgs = WriteInteropFile(inFileName, cadDocument, EInteropFormats.JT, progressTracker);
                    }
                    else
                    {
                        var exportOptionsLocal = this.GetJtExportOptions();
                        // String concatenation calls ToString on each object, so the log shows
                        // whatever those types print.
                        logger.Log(Microsoft.Extensions.Logging.LogLevel.Debug, "calling WriteDocumentSameProcess, \nexportOptions:" + exportOptionsLocal + " \n cadDocument" + cadDocument + "\n inFileName: " + inFileName + "\n progressTracker:" + progressTracker);
                        var tmp = this.WriteDocumentSameProcess(inFileName, cadDocument, cadDocument, exportOptionsLocal, progressTracker);
                        logger.Log(Microsoft.Extensions.Logging.LogLevel.Debug, "return value from WriteDocumentSameProcess: " + tmp);
                        outputArgs = tmp;
                    }
                }
                finally
                {
                    jtLogger?.Dispose();
                }
            }
            else
            {
                outputArgs.Success = false;
                outputArgs.ErrorMessage = "Required license to write JT files could not be obtained.";
                return outputArgs;
            }

            return outputArgs;
        }

        /// <summary>
        /// The options must be JtExportOptions, or the cast throws InvalidCastException. The logger
        /// calls are skipped when no logger has been built.
        /// </summary>
        public IOutputArgs WriteDocumentSameProcess(string inFileName, ICadDocument inCadDocument, ICadDocument proxyDocument, ExportOptions inExportOptions, ProgressTracker progressTracker)
        {
            if (SPAWN_JT_PROCESS == true && DEBUG_OUT_OF_PROCESS == true)
            {
                System.Windows.Forms.MessageBox.Show("please attach to CoreTranslator process");
            }

            logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, "    inside WriteDocumentSameProcess");
            IOutputArgs tmpOut = JtOpen.ExportJtFile(inCadDocument, proxyDocument, (JtExportOptions)inExportOptions, inFileName, progressTracker);
            logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, "    Returned value from JtOpenExportJtFile: " + tmpOut);
            logger?.Log(Microsoft.Extensions.Logging.LogLevel.Debug, "    leaving WriteDocumentSameProcess");
            return tmpOut;
        }
        /// <summary>
        /// Import and export each accept only the .jt extension.
        /// </summary>
        public override string[] GetImportSupportedFileExtensions()
        {
            return new string[] { ".jt" };
        }

        public override string[] GetExportSupportedFileExtensions()
        {
            return new string[] { ".jt" };
        }

        public override string GetPopularName()
        {
            return "JT";
        }


        /// <summary>
        /// ReadBit and WriteBit return the same fixed value and are sealed, so subclasses cannot
        /// change them.
        /// </summary>
        public override sealed int ReadBit => 56;


        public override sealed int WriteBit => 56;

        public override uint GetFormatGroupType()
        {
            return 24u;
        }

        /// <summary>
        /// Runs the base handling first and returns at once if it fails. For each of the two enum
        /// keys, a value that will not parse marks the result as failed, but processing continues.
        /// A later failure therefore overwrites the earlier ErrorMessage.
        /// </summary>
        public override IOutputArgs SetNamedOptions(ListDictionary optionSettings)
        {
            var result = base.SetNamedOptions(optionSettings);

            if (!result.Success)
                return result;

            // The ListDictionary indexer returns null for an absent key, so a missing option
            // leaves the current value alone.
            if (optionSettings["Selmevex.Core.CadAdapter.Import.Jt.LoadGeometryType"] != null)
            {
                try
                {
                    // Enum.Parse matches names case-sensitively: "MeshOnly" parses, but "meshonly"
                    // throws ArgumentException. A numeric string is also accepted.
                    var loadType = (ELoadGeometryType)Enum.Parse(typeof(ELoadGeometryType),
                        (string)optionSettings["Selmevex.Core.CadAdapter.Import.Jt.LoadGeometryType"]);

                    this.GetJtImportOptions().LoadGeometryType = loadType;
                }
                catch (ArgumentException ex)
                {
                    result.Success = false;
                    result.ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Selmevex.Core.CadAdapter.Import.Jt.LoadGeometryType has bad setting: {0}", ex);
                }
            }

            if (optionSettings["Selmevex.Core.CadAdapter.Export.Jt.ExportType"] != null)
            {
                try
                {
                    var exportType = (EJtExportType)Enum.Parse(typeof(EJtExportType),
                        (string)optionSettings["Selmevex.Core.CadAdapter.Export.Jt.ExportType"]);

                    this.GetJtExportOptions().ExportType = exportType;
                }
                catch (ArgumentException ex)
                {
                    result.Success = false;
                    result.ErrorMessage = string.Format(CultureInfo.InvariantCulture, "Selmevex.Core.CadAdapter.Export.Jt.ExportType has bad setting: {0}", ex);
                }
            }

            if (optionSettings["Selmevex.Core.CadAdapter.Import.EClientFormatType"] != null)
            {

                // No catch here, so an unparsable value throws ArgumentException, and a non-string
                // value throws InvalidCastException, to the caller.
                var clientFormat = (EClientFormatType)Enum.Parse(typeof(EClientFormatType),
                    (string)optionSettings["Selmevex.Core.CadAdapter.Import.EClientFormatType"]);
                this.GetJtImportOptions().ClientFormatType = clientFormat;
            }

            if (optionSettings["Selmevex.Core.CadAdapter.Import.NXAdvancedMergeBodiesOn"] != null)
            {
                // The value must be a boxed bool; the string "true" would throw
                // InvalidCastException.
                bool mergeBodies = (bool)optionSettings["Selmevex.Core.CadAdapter.Import.NXAdvancedMergeBodiesOn"];
                this.GetJtImportOptions().NXAdvancedMergeBodies = mergeBodies;
            }
            return result;
        }
        /// <summary>
        /// Supplies the preferences type that the base class uses for import settings.
        /// </summary>
        protected override ICoreApplicationSettings CreateImportPreferences()
        {
            return new JtFileFormatImportPreferences();
        }

        protected override ICoreApplicationSettings CreateExportPreferences()
        {
            return new JtFileFormatExportPreferences();
        }

        /// <summary>
        /// Readiness depends only on IsNXReadLicensed, not on ReadLicensed or WriteLicensed.
        /// </summary>
        public override bool IsReadyForUse()
        {
            return FormatUtility.FormatHelpers.IsNXReadLicensed();
        }
    }
}
