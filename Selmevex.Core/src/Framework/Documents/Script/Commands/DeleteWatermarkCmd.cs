/*
 * Removes watermarks from PDF files named by the command arguments, one file per argument, through
 * CPdfLibrary.RemoveWatermarks. The first missing file, failed removal or exception stops the loop
 * and returns a failed result with a message. Files handled before it keep their changes, and
 * later files are not touched. An empty argument list returns success.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Logging.Documents;
using System;
using System.Collections.Generic;
using System.IO;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    public class DeleteWatermarkCmd : CadCommand
    {
        public DeleteWatermarkCmd() : base("DeleteWatermark", "DeleteWatermark", -1, -1)
        {
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            foreach (ICommandArgs arg in argsList)
            {
                // The cast is outside the try, so an argument of another type throws instead of
                // producing a failed result.
                string fullFileName = ((IDeleteWatermarkCmdArgs)arg).DocumentFilename;
                try
                {
                    // File.Exists returns false for a null or empty name, so such arguments report
                    // that the file does not exist.
                    if (!File.Exists(fullFileName))
                    {
                        string msg = $"PDF file '{fullFileName}' does not exist.";
                        return new CoreCommandOutputArgs() { Success = false, ErrorMessage = msg };
                    }
                    var outputArgs = CPdfLibrary.RemoveWatermarks(fullFileName);
                    if (!outputArgs.Success)
                    {
                        string msg = $"An error occurred when removing PDF watermark : {outputArgs.ErrorMessage}";
                        return new CoreCommandOutputArgs() { Success = false, ErrorMessage = msg };
                    }
                }
                catch (Exception ex)
                {
                    string msg = $"An exception occcurred when removing PDF watermark from file '{fullFileName}': {ex.Message}";
                    return new CoreCommandOutputArgs() { Success = false, ErrorMessage = msg };
                }
            }
            return new CoreCommandOutputArgs() { Success = true };
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return new DeleteWatermarkCmdArgs(CommandName);
        }

        public override bool IsOrderDependent => false;

        public override string CommandName => "DeleteWatermarkCmd";
    }
}
