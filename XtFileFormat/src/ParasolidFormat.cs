/*
 * Reads Parasolid files into a CAD document and exposes import and export preference sets for the
 * format. Reading first checks the NX read license, then opens a Parasolid kernel session and
 * imports the file through PsImport. It then refreshes the occurrence tree and closes the session
 * in a finally block, so the session is released on both success and exception. Writing never
 * produces a file: it always returns a failed result. The two preference classes store each
 * setting in the base settings indexer under the property's own name, and cast it back on read.
 */
using System;
using System.Configuration;
using System.ComponentModel;

using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Adds the Parasolid identity, license gating, extension lists and preference factories to the
    /// shared CadFileFormat base.
    /// </summary>
    public class XtFileFormat : CadFileFormat
    {
        public override FormatId Id
        {
            get
            {
                {
                    return FormatIds.XtFileFormat;
                }
            }
        }

        #region Import Operations
        /// <summary>
        /// The value is not adjusted here; OnReadDocument passes whatever this returns straight to
        /// ImportInteropFile.
        /// </summary>
        public override ImportOptions GetImportOptions()
        {
            return base.GetImportOptions();
        }

        /// <summary>
        /// The result is failed on a missing license, on a failed session start, on an import
        /// failure, or on any exception during import.
        /// </summary>
        protected override IOutputArgs OnReadDocument(string fileName,
            ICadDocument cadDocument,
            int importActionId,
            ICoreApplicationSettings importPreferences,
            ProgressTracker progressTracker)
        {
            // The license is checked before any session is opened, so this early return leaves
            // nothing to terminate.
            if (!FormatHelpers.IsNXReadLicensed())
            {
                return new CoreOutputArgs
                {
                    Success = false,
                    ErrorMessage = "The NX translation package is required to use this format. Please contact Selmevex sales to license this component."
                };
            }
            ICadKernel cadKernel = null;
            // If the session fails to start, its own result is returned as is and the try/finally
            // below is never entered, so no terminate call is made.
            IOutputArgs nativeOutputArgs = PsUtility.InitializeParasolidSession(out cadKernel);
            if (!nativeOutputArgs.Success)
                return nativeOutputArgs;

            try
            {
                // Start report
                ImportExportReport ierReport = new ImportExportReport();
                ierReport.ActionId = importActionId;
                // The report is attached before the import runs, so it stays on the document even
                // when the import later fails or throws.
                cadDocument.AddImportExportReport(ierReport);

                //Keep the existing default view if there is some data in the cad doc
                bool keepDefaultView = cadDocument.GetProduct().AssemblyCount == 0;

                PsImport psImport = new PsImport(cadDocument, cadKernel);
                // The import result replaces the session-start result, so success from here on
                // reflects the import alone.
                nativeOutputArgs =  psImport.ImportInteropFile(fileName, EInteropFormats.Parasolid, GetImportOptions());

                //Make sure to refresh the tree since this is the earliest time in import process that we can refresh
                cadDocument.GetProduct().RefreshOccurrenceTree();

                //Assign a default view for first time import files. 
                if (nativeOutputArgs.Success && keepDefaultView)
                {
                    cadDocument.GetProduct().AutoAssignDefaultView();
                }
            }
            catch (Exception ex)
            {
                // This changes whichever result object is current, which is the session-start
                // result if ImportInteropFile threw before returning.
                nativeOutputArgs.Success = false;
                nativeOutputArgs.ErrorMessage = ex.Message;
            }
            finally
            {
                // This runs on every path once the session is open, including after an exception,
                // so each successful start is paired with one terminate.
                PsUtility.TerminateParasolidSession(cadKernel);
            }

            return nativeOutputArgs;
        }
        #endregion

        #region Export Operations

        protected override IOutputArgs OnWriteDocument(string fileName,
                                                       ICadDocument document,
                                                       ICoreApplicationSettings exportPreferences,
                                                       int exportActionId,
                                                       ProgressTracker progressTracker,
                                                       out string documentId)
        {
            // The out parameter must be assigned before returning, so it is set to null because no
            // document is written.
            documentId = null;
            // Every export request fails with this message, whatever the file name or preferences.
            return new CoreOutputArgs { Success = false, ErrorMessage = "Parasolid export has been deprecated." };
        }

        #endregion

        #region Format Properties

        /// <summary>
        /// Four extensions are accepted for reading.
        /// </summary>
        public override string[] GetImportSupportedFileExtensions()
		{ 
			return new string[]{ 
		            ".x_t",
                    ".x_b",
                    ".xmt_txt",
                    ".xmt_bin",
		        };
		}
		
	    public override string[] GetExportSupportedFileExtensions()
		{ 
			return new string[]{ 
                     ".x_t",
                     ".x_b",
		        };
		}

	    public override string GetPopularName()
	    {
            return "Parasolid";
	    }

        /// <summary>
        /// This is sealed, so subclasses cannot change it, and it returns the same value as
        /// WriteBit.
        /// </summary>
        public sealed override int ReadBit
        {
            get { return 0x38; }
        }
        
        public sealed override int WriteBit
        {
            get { return 0x38; }
	    }

	    public override UInt32 GetFormatGroupType()
	    {
            return 0x18;
	    }

        protected override ICoreApplicationSettings CreateImportPreferences()
        {
            return new XtFileFormatImportPreferences();
        }

        protected override ICoreApplicationSettings CreateExportPreferences()
        {
            return new XtFileFormatExportPreferences();
        }

        /// <summary>
        /// This mirrors the license check in OnReadDocument, so the format reports itself unusable
        /// under the same condition that makes reading fail.
        /// </summary>
        public override bool IsReadyForUse()
        {
            if (!FormatHelpers.IsNXReadLicensed())
            {
                return false;
            }
            return true;
        }
#endregion
    }

    /// <summary>
    /// These import settings are created by CreateImportPreferences, with defaults coming from the
    /// DefaultSettingValue attributes.
    /// </summary>
    public class XtFileFormatImportPreferences : CadFileFormatImportPreferences
    {

        [PreferenceKey("Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope")]
        [Category("Import Preferences")]
        [DisplayName("Import Supplemental Geometry")]
        [Description("Specifies whether to import supplemental geometry curves from top level component or all components or none.")]
        [DefaultSettingValue("TopLevel")]
        [UserScopedSetting()]
        public EScope SupplementalGeometryImportScope
        {
            set { this["SupplementalGeometryImportScope"] = value; }
            // The getter unboxes directly, so a value stored under this key must already be an
            // EScope or the cast throws.
            get { return (EScope)this["SupplementalGeometryImportScope"]; }
        }


        [PreferenceKey("Selmevex.Core.CadAdapter.Import.ChordHeight")]
        [Category("Import Preferences")]
        [DisplayName("Chord Height")]
        [Description("Maximum Chord Height specified in millimeters, smaller values give finer tessellation.  Be careful, setting this value too small for your model could result in extremely large tessellation sizes.\r\nSet to 0 to disable this constraint")]
        [DefaultSettingValue("0")]
        [UserScopedSetting()]
        [RefreshProperties(RefreshProperties.All)]
        public float ChordHeight
        {
            set
            {
                // Unlike AngleTolerance, this value is not clamped, so a negative number is stored
                // unchanged.
                this["ChordHeight"] = value;
            }
            get
            {
                return (float)this["ChordHeight"];
            }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Import.AngleTolerance")]
        [Category("Import Preferences")]
        [DisplayName("Angle Tolerance")]
        [Description("Maximum angle between two facets in tessellation.  Lower numbers give a more detailed tessellation.\r\nSet to 0 to disable this constraint")]
        [DefaultSettingValue("0")]
        [UserScopedSetting()]
        [RefreshProperties(RefreshProperties.All)]
        public float AngleTolerance
        {
            set
            {
                // The value is clamped to the range 0 to 90. For example, -5 becomes 0, 120
                // becomes 90, and 45 is stored as 45.
                this["AngleTolerance"] = Math.Min(Math.Max(value, 0.0f), 90.0f);
            }
            get { return (float)this["AngleTolerance"]; }
        }
    }

    /// <summary>
    /// These export settings are created by CreateExportPreferences, and each is read back through
    /// a direct cast of the stored object.
    /// </summary>
    public class XtFileFormatExportPreferences : CadFileFormatExportPreferences
    {

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.ConcealNames")]
	    [Category("Export Preferences")]
	    [DisplayName("Conceal Names")]
	    [Description("Entity names may be concealed. If checked, blank names are written to the file.")]
	    [DefaultSettingValue("false")]
	    [UserScopedSetting()]
	    public bool ExportConcealNames 
	    {
		    // This is stored under a name that differs from the PreferenceKey attribute's string,
		    // and the getter reads it back by that same name.
		    set { this["ExportConcealNames"] = value; }
		    get { return (bool)this["ExportConcealNames"]; }
	    }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.ConcealColors")]
        [Category("Export Preferences")]
        [DisplayName("Conceal Colors")]
        [Description("Entity colors may be concealed. If checked, all parts are exported with a light gray color")]
        [DefaultSettingValue("false")]
        [UserScopedSetting()]
        public bool ExportConcealColors
        {
            set { this["ExportConcealColors"] = value; }
            get { return (bool)this["ExportConcealColors"]; }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Parasolid.SaveVersion")]
        [Category("Export Preferences")]
        [DisplayName("Save Version")]
        [Description("Allows the exported file to be compatibile with earlier versions Parasolid")]
        [DefaultSettingValue("Parasolid_LatestVersion")]
        [UserScopedSetting()]
        public EParasolidSaveVersion SaveVersion
        {
            set { this["SaveVersion"] = value; }
            // The cast requires the stored object to be an EParasolidSaveVersion. The default
            // comes from the attribute's string form.
            get { return (EParasolidSaveVersion)this["SaveVersion"]; }
        }
    }
}
