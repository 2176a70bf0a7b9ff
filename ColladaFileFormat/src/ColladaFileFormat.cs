/*
 * Exposes Collada (.dae) as an export-only CAD file format, with writing delegated to
 * CColladaExport. One ColladaExportOptions field is shared by the members: SetNamedOptions fills
 * it from a ListDictionary keyed by the constants in ColladaFileFormatExportPreferences,
 * GetExportOptions returns it, and OnWriteDocument passes it to the exporter. Options must be set
 * before a write to affect it, and they stay in place for later writes on the same instance.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Resources;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public class ColladaFileFormat : CadFileFormat
    {
        public override FormatId Id => FormatIds.ColladaFileFormat;
        /// <summary>
        /// Returns the options held in the exportOptions field, which SetNamedOptions fills and
        /// OnWriteDocument reads.
        /// </summary>
        public override ExportOptions GetExportOptions()
        {
            return (exportOptions);
        }

        readonly ColladaExportOptions exportOptions = new ColladaExportOptions();

	    /// <summary>
	    /// Write a newly created CAD document.
	    /// </summary>
	    protected override IOutputArgs OnWriteDocument(string fileName, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences, int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            // No document id is produced; it is null on every path, including the unlicensed one.
            documentId = null;

            IOutputArgs retVal;
            // Without a write license nothing is exported, and the caller gets a failed result
            // with an error message instead of an exception.
            if (WriteLicensed)
            {
                CColladaExport colladaExport = new CColladaExport(progressTracker);
                colladaExport.SetExportOptions(exportOptions);
                ICadDocument cf = cadDocument;

                // Each enabled step replaces cf with the helper's returned document, so when both
                // flags are set the rotation works on the restructured result; cadDocument itself
                // is written only when neither flag is set.
                if (exportOptions.RestructureByLayer)
                {
                    cf = FormatHelpers.CopyAndRestructureByLayer(cf);
                }
                if (exportOptions.Rotate90AboutX)
                {
                    cf = FormatHelpers.CopyAndRotate90AboutX(cf);
                }
                retVal = colladaExport.WriteToFile(cf, fileName);
            }
            else
            {
                retVal = new CoreOutputArgs()
                {
                    Success = false,
                    ErrorMessage = "Required license to write Collada files could not be obtained."
                };
            }
            return (retVal);
        }

        /// <summary>
        /// For testing only
        /// </summary>
        public IOutputArgs TestReadFromFile(string fileName)
        {
            // Uses a fresh tracker and sets no export options, so the result does not depend on
            // this instance's exportOptions.
            CColladaExport colladaExport = new CColladaExport(new ProgressTracker());
            IOutputArgs outputArgs = colladaExport.TestLoadFromFile(fileName);
            return (outputArgs);
        }

        public override string[] GetExportSupportedFileExtensions()
        {
            // A new array is built on each call, so callers may modify it.
            string[] expectedExtensions = {".dae"};
            return (expectedExtensions);
        }
        public override string GetPopularName()
        {
            return ("Collada");
        }

        /// <summary>
        /// Marks the format as unable to import; only writing is offered.
        /// </summary>
        public sealed override int ReadBit => ((int) EFormatDescriptorBits.ImportNotSupported);

        public sealed override int WriteBit => ((int)(EFormatDescriptorBits.ExportSupported | EFormatDescriptorBits.UsesDocToObsolete | EFormatDescriptorBits.UsesDocSaveAs));

        public override uint GetFormatGroupType()
        {
            return ((uint) EFormatGroupType.ioDiscreteAssembly);
        }

        public override IOutputArgs SetNamedOptions(ListDictionary optionSettings)
        {
            // The base class handles its keys first; if it reports failure, none of the Collada
            // options below are applied.
            IOutputArgs retVal = base.SetNamedOptions(optionSettings);
            if (!retVal.Success)
            {
                return (retVal);
            }
            // Each key is optional: an absent or null entry leaves the current option value
            // unchanged.
            if (optionSettings[ColladaFileFormatExportPreferences.RestructureByLayerKey] != null)
            {
                exportOptions.RestructureByLayer = (bool)optionSettings[ColladaFileFormatExportPreferences.RestructureByLayerKey];
            }
            if (optionSettings[ColladaFileFormatExportPreferences.LengthUnitKey] != null)
            {
                try
                {
                    // The value must be an ELengthUnit member name held as a string, for example
                    // "Millimeter"; a name Enum.Parse cannot match raises ArgumentException, which
                    // marks the result failed while the remaining keys are still applied.
                    ELengthUnit s = (ELengthUnit)Enum.Parse(typeof(ELengthUnit), (string) optionSettings[ColladaFileFormatExportPreferences.LengthUnitKey]);
                    exportOptions.DesiredLengthUnit = s;
                }
                catch (ArgumentException ex)
                {
                    retVal.Success = false;
                    retVal.ErrorMessage = string.Format(CultureInfo.CurrentCulture, "{0} has bad setting: {1}", ColladaFileFormatExportPreferences.LengthUnitKey, ex);
                }
            }
            if (optionSettings[ColladaFileFormatExportPreferences.CreateTriangleStripsKey] != null)
            {
                try
                {
                    // Boolean options are unboxed directly, so the dictionary must hold bool
                    // values for these keys.
                    exportOptions.CreateTriangleStrips = (bool)optionSettings[ColladaFileFormatExportPreferences.CreateTriangleStripsKey];
                }
                catch (ArgumentException ex)
                {
                    retVal.Success = false;
                    retVal.ErrorMessage = string.Format(CultureInfo.CurrentCulture, "{0} has bad setting: {1}", ColladaFileFormatExportPreferences.CreateTriangleStripsKey, ex);
                }
            }
            if (optionSettings[ColladaFileFormatExportPreferences.UseDefaultViewPlacementsKey] != null)
            {
                try
                {
                    exportOptions.UseDefaultViewPlacements = (bool)optionSettings[ColladaFileFormatExportPreferences.UseDefaultViewPlacementsKey];
                }
                catch (ArgumentException ex)
                {
                    retVal.Success = false;
                    retVal.ErrorMessage = string.Format(CultureInfo.CurrentCulture, "{0} has bad setting: {1}", ColladaFileFormatExportPreferences.UseDefaultViewPlacementsKey, ex);
                }
            }
            if (optionSettings[ColladaFileFormatExportPreferences.HideEmptyAssembliesKey] != null)
            {
                try
                {
                    exportOptions.HideEmptyAssemblies = (bool)optionSettings[ColladaFileFormatExportPreferences.HideEmptyAssembliesKey];
                }
                catch (ArgumentException ex)
                {
                    retVal.Success = false;
                    retVal.ErrorMessage = string.Format(CultureInfo.CurrentCulture, "{0} has bad setting: {1}", ColladaFileFormatExportPreferences.HideEmptyAssembliesKey, ex);
                }
            }
            if (optionSettings[ColladaFileFormatExportPreferences.Rotate90AboutXKey] != null)
            {
                try
                {
                    exportOptions.Rotate90AboutX = (bool)optionSettings[ColladaFileFormatExportPreferences.Rotate90AboutXKey];
                }
                catch (ArgumentException ex)
                {
                    retVal.Success = false;
                    retVal.ErrorMessage = string.Format(CultureInfo.CurrentCulture, "{0} has bad setting: {1}", ColladaFileFormatExportPreferences.Rotate90AboutXKey, ex);
                }
            }
            return (retVal);
        }

        /// <summary>
        /// Supplies the preferences type whose constant keys SetNamedOptions looks up.
        /// </summary>
        protected override ICoreApplicationSettings CreateExportPreferences()
        {
            return (new ColladaFileFormatExportPreferences());
        }
    }
}
