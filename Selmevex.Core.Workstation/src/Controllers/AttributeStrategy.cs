/*
 * Supplies the workspace behaviour for items that add attributes through a data connector: error
 * text, editing, removal, refresh and opening of the connector's primary file. Each member reads
 * the item's command arguments as IAddAttributesCmdArgs. When those arguments have no data
 * connector, the item reports no error and has no primary path. Remove and Refresh set variables
 * on the command container before running a named command, so that the command can read them.
 * PrimaryPath reads and writes the raw option on the item's arguments, while Open reads the
 * preprocessed arguments and expands variables before opening.
 */
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.Controllers
{
	/// <summary>
	/// Strategy that defines behavior for data attributes.
	/// </summary>
	public class AttributeStrategy : WorkspaceItemStrategy
	{
		public AttributeStrategy(WorkspaceItem item, ICadScriptDocument recipe, IScriptDocument commandContainer, IUserInputService userInputService)
			: base(item, recipe, commandContainer, userInputService)
		{
		}

		public override string ErrorText
		{
			get
			{
				var commandArgs = (IAddAttributesCmdArgs) Item.CommandArgs;
				var dataConnector = commandArgs.GetDataConnector();
				if (dataConnector == null)
				{
					// This means that the attributes are being added from file.
					return "";
				}
				// Only a connector whose state is not Healthy reports an error, and the text is
				// its status message; a healthy connector yields an empty string.
				if (dataConnector.CurrentStatus.State != AttributeDataConnectorState.Healthy)
				{
					return dataConnector.CurrentStatus.Message;
				}
				return "";
			}
		}

		public override void Edit()
		{
			var form = new AttributeEditorForm();
			// The controller is not stored in a variable; the form is then shown modally, so Edit
			// returns only after the dialog closes.
			new AttributeEditorController(Recipe, Item.CommandArgs.ActionId, form, CommandContainer, CoreToolkitFactory.Instance, UserInputService);
			form.ShowDialog();
		}

		public override void Remove()
		{
			CommandContainer.SetVariable("SelectedDeploymentSettingsActionId", Item.CommandArgs.ActionId);
			CommandContainer.ExecuteCommand("Trans_RemoveSelectedDataConnector");
		}

		public override void Open()
		{
			var openKey = GetOpenKey();
			if (openKey != null)
			{
				// The value comes from PreprocessedArgs rather than Item.CommandArgs, unlike
				// PrimaryPath, which uses the unprocessed arguments.
				var option = ((IArgsWithOptions) PreprocessedArgs).GetOption(openKey) as string;

				// The option string is run through a ScriptPreprocessor with the factory's
				// preprocessor variables before the path is handed to OpenFile.
				OpenFile(new ScriptPreprocessor(CoreToolkitFactory.Instance.PreprocessorVariables).Process(option));
			}
		}

		public override void Refresh()
		{
			CommandContainer.SetVariable("SelectedDeploymentSettingsActionId", Item.CommandArgs.ActionId);
			CommandContainer.SetVariable("UserInterfaceAttributeSettings", Item.CommandArgs);
			CommandContainer.ExecuteCommand("Trans_AddUpdateAttributes");
		}

		public override void Browse()
		{
		}

		public override string PrimaryPath
		{
			get
			{
				var openKey = GetOpenKey();
				return openKey == null ? null : ((IArgsWithOptions) Item.CommandArgs).GetOption(openKey) as string;
			}
			set
			{
				var openKey = GetOpenKey();
				// With no connector there is no key, and the assigned value is silently dropped.
				if (openKey != null)
				{
					((IArgsWithOptions) Item.CommandArgs).SetOption(openKey, value);
				}
			}
		}

		/// <summary>
		/// Returns null when the arguments carry no data connector; otherwise it returns the
		/// connector's preference key for its primary file, which Open and PrimaryPath use to look
		/// up the path option.
		/// </summary>
		private string GetOpenKey()
		{
			var args = (IAddAttributesCmdArgs) Item.CommandArgs;
			var dataConnector = args.GetDataConnector();
			return dataConnector == null ? null : dataConnector.GetPrimaryFilePreferenceKey();
		}
	}
}
