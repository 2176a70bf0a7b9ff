/*
 * Stamps text or file watermarks onto existing PDF files named in the command arguments.
 * ExecuteCommand walks each argument set, expanding a multi-file encoded name into separate files,
 * and calls WatermarkFile for each file with the set's watermark list. WatermarkFile checks that
 * the file exists and that every watermark is complete, then hands the whole list to the PDF
 * library in one call. The first failure ends the command and is returned, and files handled
 * before it keep their watermarks.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Utility;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class AddWatermarkCmd : CadCommand
    {
        public AddWatermarkCmd() : base("AddWatermark", "AddWatermark", -1, -1)
        {
        }

        public override ICommandOutputArgs
            ExecuteCommand(IScriptDocument document, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            // Arguments of any other type are skipped silently. The filtered sequence is
            // enumerated once for the progress total and again by the loop.
            var watermarkCmdArgsList = argsList.OfType<AddWatermarkCmdArgs>();
            progressTracker.Init(watermarkCmdArgsList.Count());
            progressTracker.SetStatus("Executing AddWatermarkCmds...");

            foreach (var args in watermarkCmdArgsList)
            {
                string document_filename = args.DocumentFilename;

                progressTracker.SetStatus("Executing watermark for '" + document_filename + "'...");

                // A multi-file name gets a subtracker with one step per decoded file. For example,
                // three encoded names give three FinishedItem calls on the subtracker and one on
                // the outer tracker.
                if (MultiFilenameHelpers.IsMultiFileEncodedString(document_filename))
                {
                    var tracker = progressTracker.CreateSubtracker();
                    tracker.SetStatus("Executing watermark for '" + document_filename + "'");

                    document_filename = MultiFilenameHelpers.EnsureMultiFileEncodedString(document_filename);
                    var filenames = MultiFilenameHelpers.DecodeMultipleFilenames(document_filename);
                    tracker.Init(filenames.Count);
                    for (int i = 0; i < filenames.Count; i++)
                    {
                        string filename = filenames[i];
                        tracker.SetStatus("Watermarking file '" + filename + "'");

                        CoreCommandOutputArgs outArgs = WatermarkFile(filename, args.PdfWatermarks);
                        if (!outArgs.Success)
                        {
                            // Returning here leaves the remaining files and argument sets
                            // untouched and both trackers unfinished.
                            return outArgs;
                        }

                        tracker.FinishedItem();
                    }

                }
                else
                {
                    document_filename = MultiFilenameHelpers.EnsureSingleFileString(document_filename);
                    // A single name goes through the same validation and library call as each part
                    // of a multi-file name.
                    CoreCommandOutputArgs outArgs = WatermarkFile(document_filename, args.PdfWatermarks);
                    if (!outArgs.Success)
                    {
                        return outArgs;
                    }
                }

                progressTracker.FinishedItem();
            }

            return new CoreCommandOutputArgs() { Success = true };
        }

        /// <summary>
        /// Checks everything before changing the file. A missing file, a watermark without Params
        /// or targetRange, a text watermark without TextParams or srcText, or a file watermark
        /// without FileParams or filePath each return a failed result with its own message, and so
        /// does an unknown type. Because every entry is checked first, one invalid watermark keeps
        /// the whole list off that file.
        /// </summary>
        private CoreCommandOutputArgs WatermarkFile(string documentFilename, PdfWatermarkInformation[] watermarks)
        {
            try
            {
                if (!File.Exists(documentFilename))
                {
                    return new CoreCommandOutputArgs()
                    {   Success = false,
                        ErrorMessage = "PDF file '" + documentFilename + "' does not exist."
                    };
                }

                foreach (var pdfWatermark in watermarks)
                {
                    if (pdfWatermark.Params == null)
                    {
                        return new CoreCommandOutputArgs()
                        {
                            Success = false,
                            ErrorMessage = "Generic watermark parameters are not specified."
                        };
                    }

                    if (pdfWatermark.Params.targetRange == null)
                    {
                        return new CoreCommandOutputArgs()
                        {
                            Success = false,
                            ErrorMessage = "The watermark target page range is null."
                        };
                    }

                    // The type tag decides the cast. If the tag disagrees with the object's class,
                    // InvalidCastException is thrown and the catch below reports it with the file
                    // name.
                    switch (pdfWatermark.Type)
                    {
                        case PdfWatermarkType.Text:
                            PdfTextWatermarkInformation textWatermark = (PdfTextWatermarkInformation)pdfWatermark;
                            if (textWatermark.TextParams == null)
                            {
                                return new CoreCommandOutputArgs()
                                {
                                    Success = false,
                                    ErrorMessage = "Text watermark parameters are not specified."
                                };
                            }

                            if (string.IsNullOrEmpty(textWatermark.TextParams.srcText))
                            {
                                return new CoreCommandOutputArgs()
                                {
                                    Success = false,
                                    ErrorMessage = "Watermark text is not specified."
                                };
                            }
                            break;
                        case PdfWatermarkType.File:
                            PdfFileWatermarkInformation fileWatermark = (PdfFileWatermarkInformation)pdfWatermark;
                            if (fileWatermark.FileParams == null)
                            {
                                return new CoreCommandOutputArgs()
                                {
                                    Success = false,
                                    ErrorMessage = "File watermark parameters are not specified."
                                };
                            }

                            if (string.IsNullOrEmpty(fileWatermark.FileParams.filePath))
                            {
                                return new CoreCommandOutputArgs()
                                {
                                    Success = false,
                                    ErrorMessage = "Watermark file path is not specified."
                                };
                            }
                            break;
                        default:
                            return new CoreCommandOutputArgs()
                            {
                                Success = false,
                                ErrorMessage = "Unknown watermark type: " + pdfWatermark.Type.ToString()
                            };
                    }
                }

                // All watermarks are applied in a single library call. A failed result has its
                // message wrapped into the command's error.
                Selmevex.Core.Framework.Utility.IOutputArgs result = CPdfLibrary.AddWatermarks(documentFilename, watermarks);

                if (!result.Success)
                {
                    return new CoreCommandOutputArgs()
                    {
                        Success = false,
                        ErrorMessage = "An error occurred when adding the PDF watermark:  " + result.ErrorMessage
                    };
                }
            }
            catch (System.Exception ex)
            {
                return new CoreCommandOutputArgs()
                {
                    Success = false,
                    ErrorMessage = "An exception occurred when adding the PDF watermark to file '" + documentFilename + "': " + ex.Message
                };
            }

            return new CoreCommandOutputArgs() { Success = true};
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return new AddWatermarkCmdArgs(CommandName);
        }

        public override bool IsOrderDependent => false;
        public override string CommandName => "AddWatermarkCmd";
    }

}
