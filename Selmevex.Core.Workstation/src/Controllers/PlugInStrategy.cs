/*
 * Handles plug-in workspace items. Such items report no error and have no primary path, and Edit,
 * Open and Browse do nothing. Remove asks the user for confirmation and then removes the plug-in's
 * command through the application controller, passing a new ProgressTracker. Refresh runs
 * Trans_RefreshPlugIns without setting any variables, so it does not target a particular plug-in.
 */
using System.Windows;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;

namespace Selmevex.Core.Workstation.Controllers
{
	/// <summary>
	/// Strategy that defines behavior for plug-ins.
	/// </summary>
	public class PlugInStrategy : WorkspaceItemStrategy
	{
		/// <summary>
		/// Kept only so that Remove can call RemoveImportCmd.
		/// </summary>
		private readonly ICadBaseController appController;

		public PlugInStrategy(ICadBaseController appController, WorkspaceItem item, ICadScriptDocument recipe, IScriptDocument commandContainer, IUserInputService userInputService)
			: base(item, recipe, commandContainer, userInputService)
		{
			this.appController = appController;
		}

		public override string ErrorText
		{
			get { return ""; }
		}

		public override void Edit()
		{
		}

		public override void Remove()
		{
			var args = (IExecutePlugInCmdArgs) Item.CommandArgs;

			// Answering no returns without removing anything.
			if (!UserInputService.AskYesNoQuestion("Are you sure you want to remove the plug-in '" + args.PlugInDisplayName + "'?",
				"Remove Plug-In?"))
			{
				return;
			}

			appController.RemoveImportCmd(args, new ProgressTracker());
		}

		public override void Open()
		{
		}

		public override void Refresh()
		{
			CommandContainer.ExecuteCommand("Trans_RefreshPlugIns");
		}

		public override void Browse()
		{
		}

		public override string PrimaryPath
		{
			// Plug-ins have no primary path; reads return null and assigned values are discarded.
			get { return null; }
			set { }
		}
	}
}
