/*
 * Exports the active CAD document to a file named in the command arguments. The instance
 * ExportFile reduces a multi-file name to its first entry, rejects an empty name, checks that the
 * path can be written and gets the document from the toolkit factory. A ".cgx" name then goes to
 * ExportCgxFile, and any other name goes to the static ExportFile overload. That overload picks a
 * format by explicit id or by asking the registered formats, checks its write license, applies the
 * named options through SetOptions and then writes. Failures are returned as output args carrying
 * an error message rather than thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class ImportExportFileHelpers : IImportExportFileHelpers
    {
        #region IImportExportFileHelpers Members

        public IOutputArgs ExportFile(IImportExportCmdArgs exportCmdArgs,
            ProgressTracker progressTracker, out string documentId)
        {
            // Only the format's WriteDocument sets documentId, so it stays null on every early
            // return and on the cgx path.
            documentId = null;
            string filename = exportCmdArgs.Filename;
            if (MultiFilenameHelpers.IsMultiFileEncodedString(filename))
            {
                // An encoded list of two names yields only the first, and the rest are ignored for
                // export.
                filename = MultiFilenameHelpers.DecodeMultipleFilenames(filename).First();
            }
            if (string.IsNullOrEmpty(filename))
            {
                // A null name also ends here, since IsNullOrEmpty covers both cases.
                return CoreOutputArgs.Fail("Empty Filename");
            }
            FileStream fileStream = null;
            try
            {
                // Check for write access.
                fileStream = File.Open(filename, FileMode.Create);
                // Opening with FileMode.Create truncates any existing file and the Delete then
                // removes it, so a file already at that path is gone before the export begins,
                // even if the export later fails.
                fileStream.Close();
                File.Delete(filename);
            }
            catch (Exception e)
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }

                // Any exception from the open, close or delete, such as access denied or a missing
                // directory, is returned as a failed result with its message.
                return CoreOutputArgs.Fail(e.Message);
            }

            var cadDocument = CoreToolkitFactory.Instance.GetCadDocument();
            if (cadDocument == null)
            {
                return CoreOutputArgs.Fail("No CAD document to export");
            }

            // The check ignores case, so "part.CGX" also takes this path, which skips format
            // selection, the license check and the named options.
            if (filename.EndsWith(".cgx", StringComparison.OrdinalIgnoreCase))
            {
                return ExportCgxFile(filename, cadDocument, progressTracker);
            }

            // The original exportCmdArgs is passed rather than the decoded name, so the overload
            // decodes the filename again itself.
            return ExportFile(cadDocument, exportCmdArgs, progressTracker, out documentId);
        }

        /// <summary>
        /// Handles the special case of writing ".cgx" files.
        /// The Core Engine contains the tools to save the active cad document in the cgx format.
        /// </summary>
        public static IOutputArgs ExportCgxFile(string inFileName, ICadDocument inCadDoc,
            ProgressTracker progressTracker)
        {
            ICommandOutputArgs outputArgs = new CoreCommandOutputArgs();
            // The save goes through a file connector that wraps the target path.
            IDataConnector connector = new CoreFileConnector {FilePath = inFileName};

            var cgxFormat = CoreToolkitFactory.Instance.GetFormat(EFactoryTypes.CgxFileFormat) as ICgxFileFormat;
            // The factory result is cast with as, so a registered format of another type is
            // reported as unavailable.
            if (cgxFormat == null)
            {
                outputArgs.ErrorMessage = "CGX format is not available: " + inFileName;
                return outputArgs;
            }

            outputArgs.Success = cgxFormat.SaveDocument(inCadDoc, connector, progressTracker);
            if (!outputArgs.Success)
            {
                outputArgs.ErrorMessage = "Cannot WriteDocument";
            }
            return outputArgs;
        }

        /// <summary>
        /// Exports the specified CAD document.
        /// </summary>
        /// <param name="cadDocument">The CAD document.</param>
        /// <param name="exportCmdArgs">The export command args.</param>
        /// <param name="progressTracker">The progress tracker which may accept a reporter</param>
        /// <param name="documentId">The id of the document, if progressTracker is valid</param>
        public static IOutputArgs ExportFile(ICadDocument cadDocument, IImportExportCmdArgs exportCmdArgs,
            ProgressTracker progressTracker, out string documentId)
        {
            documentId = null;
            string filename = exportCmdArgs.Filename;
            if (MultiFilenameHelpers.IsMultiFileEncodedString(filename))
            {
                //ExportFile only exports singleFiles, so just take the first one.
                filename = MultiFilenameHelpers.DecodeMultipleFilenames(filename).First();
            }
            // Success starts false, so every branch below that does not reach WriteDocument
            // returns a failure.
            ICommandOutputArgs outputArgs = new CoreCommandOutputArgs();
            outputArgs.Success = false;

            ICadFileFormat format;
            // An explicit format id takes priority over detection from the file name, and an id
            // whose format is not an ICadFileFormat yields null and the "not available" message.
            if (exportCmdArgs.SpecifiedFormatId != FormatId.InvalidId)
            {
                format = CoreToolkitFactory.Instance.GetFormat(exportCmdArgs.SpecifiedFormatId) as ICadFileFormat;
            }
            else
            {
                format = AutodetectExportFormat(filename);
            }

            if (format == null)
            {
                outputArgs.ErrorMessage =
                    string.Format(CultureInfo.CurrentCulture,
                        "Format is not available for file:  '{0}'", filename);
            }
            else if (format.WriteLicensed)
            {
                // When the options are rejected, SetOptions has already copied the error and
                // Success stays false, so nothing is written.
                if (SetOptions(outputArgs, format, exportCmdArgs))
                {
                    var result = format.WriteDocument(filename, cadDocument,
                        exportCmdArgs.ActionId, progressTracker, ref documentId);

                    outputArgs.Success = result.Success;
                    outputArgs.ErrorMessage = result.ErrorMessage;
                }
            }
            else
            {
                outputArgs.ErrorMessage =
                    string.Format(CultureInfo.CurrentCulture,
                        "Required license to write file '{0}' could not be obtained.",
                        filename);
            }
            return outputArgs;
        }

        private static ICadFileFormat AutodetectExportFormat(string fileName)
        {
            if (fileName == null)
            {
                return null;
            }

            // The first format that claims the name wins, in the order GetAllFormats returns them;
            // if that one is not an ICadFileFormat, null is returned without trying later formats.
            foreach (var format in CoreToolkitFactory.Instance.GetAllFormats())
            {
                if (format.CanHandleExportFile(fileName))
                {
                    return format as ICadFileFormat;
                }
            }
            return null;
        }

        private static bool SetOptions(IOutputArgs outArgs, ICadFileFormat format, IArgsWithOptions exportCmdArgs)
        {
            bool optionsSet = true;
            // All options from the command arguments are handed over at once as a dictionary, and
            // the format reports success or one error for the whole set.
            IOutputArgs optionResult = format.SetNamedOptions(exportCmdArgs.GetOptionsListDictionary());
            if (!optionResult.Success)
            {
                optionsSet = false;
                outArgs.ErrorMessage = optionResult.ErrorMessage;
            }
            // Returns true only if the format accepted the options; on failure the error text is
            // on outArgs, which the caller returns.
            return optionsSet;
        }
        #endregion
    }
}
