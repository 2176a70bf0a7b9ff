/*
 * Provides export behaviour on top of FileStrategy, with the direction fixed to Export. ErrorText
 * checks that the target file can be written and returns an empty string when it finds no problem.
 * Remove asks the user for confirmation first. Refresh passes the export's action id to a named
 * command through a container variable and always clears that variable afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;

namespace Selmevex.Core.Workstation.Controllers
{
	/// <summary>
	/// Strategy that defines behavior for exports.
	/// </summary>
	public class ExportFileStrategy : FileStrategy
	{
		public ExportFileStrategy(ICadBaseController appController, WorkspaceItem item, ICadScriptDocument recipe, IScriptDocument commandContainer, IUserInputService userInputService, IEnumerable<IFormat> allFormats)
			: base(appController, FileDirection.Export, item, recipe, commandContainer, userInputService, allFormats)
		{
		}

		public override string ErrorText
		{
			get
			{
				var filename = ((IImportExportCmdArgs) PreprocessedArgs).Filename;

				// For an encoded list of several file names, only the first decoded name is
				// checked.
				if (MultiFilenameHelpers.IsMultiFileEncodedString(filename))
				{
					filename = MultiFilenameHelpers.DecodeMultipleFilenames(filename).First();
				}

				string directoryName;
				try
				{
					// Path.GetDirectoryName throws on a malformed path, and its message becomes
					// the error text; it returns null for a root path such as C:\, which is
					// handled below.
					directoryName = Path.GetDirectoryName(filename);
				}
				catch (Exception e)
				{
					return e.Message;
				}

				if (directoryName == null)
				{
					return "Invalid directory.";
				}

				// An empty directory means a bare file name with no folder part, and that case is
				// not checked for existence.
				if ((directoryName != "") && !Directory.Exists(directoryName))
				{
					return "Target directory '" + directoryName + "' does not exist.";
				}

				// A missing target file is acceptable; only an existing file with the ReadOnly
				// attribute blocks the export.
				if (File.Exists(filename) && ((File.GetAttributes(filename) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				    )
				{
					return "Target file '" + filename + "' is read-only.";
				}

				return "";
			}
		}

		public override void Remove()
		{
			var args = (IImportExportCmdArgs) Item.CommandArgs;

			// Declining the question leaves the export untouched.
			if (!UserInputService.AskYesNoQuestion("Are you sure you want to remove the export '" + args.Description + "'?",
				"Remove Export?"))
			{
				return;
			}

			AppController.RemoveExportCmd(args);
		}

		public override void Refresh()
		{
			CommandContainer.SetVariable("SelectedExportActionId", Item.CommandArgs.ActionId);
			try
			{
				// The finally block resets the variable to -1 even when the command throws.
				CommandContainer.ExecuteCommand("Trans_RefreshExport");
			}
			finally
			{
				// Ensure that 'selected export' variable is cleared out
				CommandContainer.SetVariable("SelectedExportActionId", -1);
			}
		}
	}
}
