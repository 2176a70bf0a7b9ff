/*
 * Connects the DWG reader and writer to the CAD format framework. The read and write hooks pass
 * the file name and document to DwgImport or DwgExport, along with this instance's option objects.
 * Any exception is turned into a failed IOutputArgs rather than escaping. The import and export
 * option objects live as long as the format instance, so values set through SetNamedOptions carry
 * over to every later read or write made with it. Writing is gated by the inherited WriteLicensed
 * flag, while reading has no such check.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class DwgFileFormat :
      CadFileFormat
    {
        /// <summary>
        /// These keys are the option names looked up in SetNamedOptions. Each one matches the
        /// PreferenceKey of the property with the same name in DwgFileFormatExportPreferences, so a
        /// key changed here must be changed there too.
        /// </summary>
        private const string s_DwgLengthUnitString =
            "Selmevex.Core.CadAdapter.Export.Dwg.LengthUnit";
        private const string s_PartMeshTypeType =
            "Selmevex.Core.CadAdapter.Export.Dwg.PartMeshType";
        private const string s_ColorType =
            "Selmevex.Core.CadAdapter.Export.Dwg.ColorType";
        private const string s_ColorScheme =
            "Selmevex.Core.CadAdapter.Export.Dwg.FaceColorScheme";
        private const string s_SaveVersion =
            "Selmevex.Core.CadAdapter.Export.Dwg.SaveVersion";
        private const string s_Rotate90AboutX =
            "Selmevex.Core.CadAdapter.Export.Dwg.Rotate90AboutX";
        private const string s_HiddenEdgeAngleInDegrees =
            "Selmevex.Core.CadAdapter.Export.Dwg.HiddenEdgeAngleInDegrees";
        private const string s_UseBlockReferences =
            "Selmevex.Core.CadAdapter.Export.Dwg.UseBlockReferences";
        private const string useDefaultViewPlacementsString =
            "Selmevex.Core.CadAdapter.Export.Dwg.UseDefaultViewPlacements";
        /// <summary>
        /// Created once and never replaced, so GetDwgExportOptions and GetDwgImportOptions hand out
        /// these same instances and callers may change them directly.
        /// </summary>
        private readonly DwgExportOptions exportOptions = new DwgExportOptions();
        private readonly DwgImportOptions importOptions = new DwgImportOptions();

        public DwgFileFormat()
        {
        }

        public override FormatId Id => FormatIds.DwgFileFormat;

        protected override IOutputArgs OnReadDocument(
          string inFileName,
          ICadDocument cadDocument,
          int importActionId,
          ICoreApplicationSettings importPreferences,
          ProgressTracker progressTracker)
        {
            // This initial object is returned only if creating DwgImport or calling
            // ReadDwgDocument throws; otherwise it is replaced by the reader's own result.
            IOutputArgs outputArgs = new CoreOutputArgs();
            try
            {
                var dwgImport = new DwgImport();
                outputArgs = dwgImport.ReadDwgDocument(inFileName, cadDocument, GetDwgImportOptions(), importActionId);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, without its type or stack trace.
                outputArgs.ErrorMessage = ex.Message;
                outputArgs.Success = false;
            }
            return outputArgs;
        }

        protected override IOutputArgs OnWriteDocument(
          string inFileName,
          ICadDocument cadDocument,
          ICoreApplicationSettings exportPreferences,
          int exportActionId,
          ProgressTracker progressTracker,
          out string documentId)
        {
            // documentId is set to null before any branch and not assigned afterwards, so it is
            // null on return whatever the outcome.
            documentId = null;
            IOutputArgs outputArgs = new CoreOutputArgs();
            // Without the write license no exporter is created and no file is touched; the caller
            // gets Success false and a fixed message.
            if (WriteLicensed)
            {
                try
                {
                    var dwgExport = new DwgExport();
                    outputArgs = dwgExport.WriteDocument(cadDocument, inFileName, GetDwgExportOptions());
                }
                catch (Exception ex)
                {
                    outputArgs.ErrorMessage = ex.Message;
                    outputArgs.Success = false;
                }
            }
            else
            {
                outputArgs.Success = false;
                outputArgs.ErrorMessage =
                    "Required license to write DWG files could not be obtained.";
            }
            return outputArgs;
        }

        public override string[] GetImportSupportedFileExtensions()
        {
            return new string[] { ".dwg" };
        }

        public override string[] GetExportSupportedFileExtensions()
        {
            return new string[] { ".dwg" };
        }

        public override string GetPopularName()
        {
            return "Autodesk DWG";
        }

        /// <summary>
        /// ReadBit and WriteBit are sealed, so classes deriving from this format cannot change
        /// these values.
        /// </summary>
        public override sealed int ReadBit => 512;

        public override sealed int WriteBit => 512;

        public override uint GetFormatGroupType()
        {
            return 24;
        }

        /// <summary>
        /// These overrides supply the preference types for this format; their PreferenceKey
        /// attributes carry the same keys that SetNamedOptions reads.
        /// </summary>
        protected override ICoreApplicationSettings CreateExportPreferences()
        {
            return new DwgFileFormatExportPreferences();
        }

        protected override ICoreApplicationSettings CreateImportPreferences()
        {
            return new DwgFileFormatImportPreferences();
        }

        /// <summary>
        /// Applies named options in a fixed order on top of the base class's handling, and returns
        /// the base result unchanged if that already failed. Keys missing from the dictionary, or
        /// mapped to null, leave the current option value as it is. A bad enum value sets Success
        /// to false but does not stop later keys from being applied. Each failure overwrites
        /// ErrorMessage, so only the last bad key is reported.
        /// </summary>
        public override IOutputArgs SetNamedOptions(ListDictionary optionSettings)
        {
            IOutputArgs namedOptions = base.SetNamedOptions(optionSettings);
            if (!namedOptions.Success)
            {
                return namedOptions;
            }
            if (optionSettings[s_DwgLengthUnitString] != null)
            {
                try
                {
                    // The value must be a string, because it is cast before parsing. Enum.Parse
                    // matches member names case-sensitively and also accepts numeric strings. For
                    // example, "Inch", the default in the export preferences, becomes
                    // ELengthUnit.Inch.
                    ELengthUnit eLengthUnit = (ELengthUnit)
                      Enum.Parse(typeof(ELengthUnit), (string)optionSettings[s_DwgLengthUnitString]);
                    exportOptions.LengthUnit = eLengthUnit;
                }
                catch (ArgumentException ex)
                {
                    namedOptions.Success = false;
                    // The message embeds the whole exception through its ToString, stack trace
                    // included, not just the message text.
                    namedOptions.ErrorMessage =
                      string.Format(CultureInfo.InvariantCulture,
                        "Selmevex.Core.CadAdapter.Export.Dwg.LengthUnit has bad setting: {0}", ex);
                }
            }
            if (optionSettings[s_PartMeshTypeType] != null)
            {
                try
                {
                    EDwgPartMeshType eDwgPartMeshType = (EDwgPartMeshType)
                      Enum.Parse(typeof(EDwgPartMeshType), (string)optionSettings[s_PartMeshTypeType]);
                    GetDwgExportOptions().PartMeshType = eDwgPartMeshType;
                }
                catch (ArgumentException ex)
                {
                    namedOptions.Success = false;
                    namedOptions.ErrorMessage =
                      string.Format(CultureInfo.InvariantCulture,
                        "Selmevex.Core.CadAdapter.Export.Dwg.PartMeshType has bad setting: {0}", ex);
                }
            }
            if (optionSettings[s_ColorType] != null)
            {
                try
                {
                    EDwgColorType eDwgColorType = (EDwgColorType)
                      Enum.Parse(typeof(EDwgColorType), (string)optionSettings[s_ColorType]);
                    GetDwgExportOptions().ColorType = eDwgColorType;
                }
                catch (ArgumentException ex)
                {
                    namedOptions.Success = false;
                    namedOptions.ErrorMessage =
                      string.Format(CultureInfo.InvariantCulture, "Selmevex.Core.CadAdapter.Export.Dwg.ColorType has bad setting: {0}", ex);
                }
            }
            if (optionSettings[s_ColorScheme] != null)
            {
                try
                {
                    EDwgFaceColorScheme faceColorScheme = (EDwgFaceColorScheme)
                      Enum.Parse(typeof(EDwgFaceColorScheme), (string)optionSettings[s_ColorScheme]);
                    GetDwgExportOptions().FaceColorScheme = faceColorScheme;
                }
                catch (ArgumentException ex)
                {
                    namedOptions.Success = false;
                    namedOptions.ErrorMessage =
                      string.Format(CultureInfo.InvariantCulture,
                        "Selmevex.Core.CadAdapter.Export.Dwg.FaceColorScheme has bad setting: {0}", ex);
                }
            }
            if (optionSettings[s_SaveVersion] != null)
            {
                try
                {
                    // For example, "AutoCAD_2010", the default save version in the export
                    // preferences, parses to EDwgSaveVersion.AutoCAD_2010.
                    EDwgSaveVersion eDwgSaveVersion = (EDwgSaveVersion)
                      Enum.Parse(typeof(EDwgSaveVersion), (string)optionSettings[s_SaveVersion]);
                    GetDwgExportOptions().SaveVersion = eDwgSaveVersion;
                }
                catch (ArgumentException ex)
                {
                    namedOptions.Success = false;
                    namedOptions.ErrorMessage =
                      string.Format(CultureInfo.InvariantCulture,
                        "Selmevex.Core.CadAdapter.Export.Dwg.SaveVersion has bad setting: {0}", ex);
                }
            }
            // Unlike the enum keys above, boolean and numeric options are unboxed directly with no
            // parsing or error reporting, so the stored value must already be a boxed bool.
            if (optionSettings[s_UseBlockReferences] != null)
            {
                GetDwgExportOptions().UseBlockReferences = (bool)optionSettings[s_UseBlockReferences];
            }
            if (optionSettings[s_Rotate90AboutX] != null)
            {
                GetDwgExportOptions().Rotate90AboutX = (bool)optionSettings[s_Rotate90AboutX];
            }
            if (optionSettings[s_HiddenEdgeAngleInDegrees] != null)
            {
                // Unboxing needs a boxed double exactly; a boxed int such as 1 does not convert,
                // so 1.0 must be passed. No range check is made here against the 0..180 degrees
                // named in the preferences.
                GetDwgExportOptions().HiddenEdgeAngleInDegrees = (double)optionSettings[s_HiddenEdgeAngleInDegrees];
            }
            if (optionSettings[useDefaultViewPlacementsString] != null)
            {
                GetDwgExportOptions().UseDefaultViewPlacements = (bool)optionSettings[useDefaultViewPlacementsString];
            }
            // This is the only import option handled here: its key uses the Import prefix, and it
            // sets the import options rather than the export ones.
            const string RepairMeshDataString = "Selmevex.Core.CadAdapter.Import.Dwg.RepairMeshData";
            if (optionSettings[RepairMeshDataString] != null)
            {
                GetDwgImportOptions().RepairMeshData = (bool)optionSettings[RepairMeshDataString];
            }
            return namedOptions;
        }

        /// <summary>
        /// Returns the shared instance, not a copy, so changes made by the caller affect later
        /// exports through this format.
        /// </summary>
        public DwgExportOptions GetDwgExportOptions()
        {
            return exportOptions;
        }

        public DwgImportOptions GetDwgImportOptions()
        {
            return importOptions;
        }
    }
}
