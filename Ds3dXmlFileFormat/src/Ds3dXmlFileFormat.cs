/*
 * Describes the 3D XML export format to the host by giving its id, file extension, display name,
 * export options and preferences. One exportOptions instance is shared by GetExportOptions,
 * Get3dXmlExportOptions and SetNamedOptions, so options set by name are the ones OnWriteDocument
 * later reads. When writing, the document may be restructured by layer and then rotated about X
 * before Ds3dXmlExporter writes it. Without WriteLicensed, the write returns a failure with an
 * error message instead.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Selmevex.Core.Component.Cad.Implementation.CadFile.Parts;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class Ds3dXmlFileFormat : CadFileFormat, IDs3dXmlFileFormat
    {
        /// <summary>
        /// Created once per format object, so values set here persist into every later export until
        /// they are changed again.
        /// </summary>
        private readonly Ds3dXmlExportOptions exportOptions = new Ds3dXmlExportOptions();

        public override FormatId Id
        {
            get
            {
                return FormatIds.Dassault3dXmlFileFormat;
            }
        }

        public override ExportOptions GetExportOptions()
        {
            return exportOptions;
        }

        protected override ICoreApplicationSettings CreateExportPreferences()
        {
            return new Ds3dXmlFileFormatExportPreferences();
        }

        public Ds3dXmlExportOptions Get3dXmlExportOptions()
        {
            return exportOptions;
        }

        protected override IOutputArgs OnWriteDocument(string fileName, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences,
            int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            // The out parameter must be assigned on every path, and this method never produces a
            // document id.
            documentId = null;

            IOutputArgs outputs = new CoreOutputArgs();
            if (WriteLicensed)
            {
                outputs.Success = false;
                Ds3dXmlExporter exporter = new Ds3dXmlExporter();
                ICadDocument exportDocument = cadDocument;

                if (Get3dXmlExportOptions().RestructureByLayer)
                {
                    // Preserve the user's in memory document!
                    exportDocument = FormatHelpers.CopyAndRestructureByLayer(exportDocument);
                }

                // Runs after any layer restructuring, so with both options on, the exporter
                // receives the restructured document rotated.
                if (Get3dXmlExportOptions().Rotate90AboutX)
                {
                    exportDocument = FormatHelpers.CopyAndRotate90AboutX(exportDocument);
                }

                // The exporter's result replaces outputs entirely, so success and any error text
                // come from the exporter.
                outputs = exporter.WriteTo3dXml(exportDocument, fileName, Get3dXmlExportOptions());
            }
            else
            {
                outputs.Success = false;
                outputs.ErrorMessage = "Required license to write 3D XML files could not be obtained.";
            }
            return outputs;
        }

        public override string[] GetExportSupportedFileExtensions()
        {
            return new string[] { ".3dxml" };
        }

        public override string GetPopularName()
        {
            return "Dassault Systemes 3D XML";
        }

        /// <summary>
        /// Sealed, so subclasses cannot change these capability values.
        /// </summary>
        public sealed override int ReadBit
        {
            get { return 512; }
        }

        public sealed override int WriteBit
        {
            get { return 24; }
        }
		
	    public override uint GetFormatGroupType()
        {
            return (uint)ProductFormatType.CoreCADFormat;
        }

        /// <summary>
        ///  Set named options.
        ///</summary>
        public override IOutputArgs SetNamedOptions(ListDictionary optionSettings)
        {
            IOutputArgs outputs = base.SetNamedOptions(optionSettings);
            // If the base class rejects the settings, the 3D XML options are left untouched.
            if (outputs.Success == false)
                return outputs;

            // A missing key leaves the current value unchanged, and a present value that is not a
            // boxed bool makes the cast throw InvalidCastException.
            if (optionSettings["Selmevex.Core.CadAdapter.Export.3dxml.RestructureByLayer"] != null)
                exportOptions.RestructureByLayer = (bool)optionSettings["Selmevex.Core.CadAdapter.Export.3dxml.RestructureByLayer"];

            if (optionSettings["Selmevex.Core.CadAdapter.Export.3dxml.UseDefaultViewPlacements"] != null)
                exportOptions.UseDefaultViewPlacements = (bool)optionSettings["Selmevex.Core.CadAdapter.Export.3dxml.UseDefaultViewPlacements"];

            return outputs;
        }
    }
}
