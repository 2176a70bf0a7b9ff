/*
 * Clears generated inspection characteristics for the current selection. The command is enabled
 * when the selected recipe query holds a GenerateInspectionCharacteristic action, or when the
 * selection contains GDT occurrences of type AssemblyConital, and it rechecks this on every recipe
 * or selection change. Tree updates are paused in OnPreExecute and resumed in OnPostExecute,
 * around the threaded OnExecute. OnExecute reverts the query's actions when no inspection-planning
 * args exist. Otherwise it removes each selected characteristic from those args and regenerates
 * that single arg.
 */
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class ClearGenerateInspectionCharacteristicActionCommand : SelectedEntityWatcher
	{
		public override string CommandName => "ClearGenerateInspectionCharacteristicAction";

		public ClearGenerateInspectionCharacteristicActionCommand()
			: base("Inspection Characteristic", "Clear Inspection Characteristic Action")
		{
		}

		public override ExecutionType PreferredExecutionMode => ExecutionType.Thread;

		protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
		{
			treeObjectProvider.PauseTreeUpdates();
			return true;
		}

		protected override void OnPostExecute(IUserInputService userInputService)
		{
			treeObjectProvider.ResumeTreeUpdates();
			userInputService.HandlePostToolApply(CoreScriptOutputArgs.SucceededArgs, refreshTree: true);
		}

		protected override void OnRecipeModified()
		{
			UpdateCanExecute();
		}

		protected override void OnSelectionChanged()
		{
			UpdateCanExecute();
		}

		/// <summary>
		/// A selected query with the action is enough on its own. Only without one are the selected
		/// GDT occurrences examined.
		/// </summary>
		private void UpdateCanExecute()
		{
			ICadProduct cadProduct = CadProduct;
			if (recipe == null || cadProduct == null)
			{
				base.CanExecute = false;
				return;
			}
			IQueryCmdArgs selectedRecipeQuery = CurrentSelection.SelectedRecipeQuery;
			if (selectedRecipeQuery != null && selectedRecipeQuery.HasAction(ECadCommandType.GenerateInspectionCharacteristic))
			{
				base.CanExecute = true;
			}
			else if (GetCharacteristicOccurrences().Any())
			{
				base.CanExecute = true;
			}
			else
			{
				base.CanExecute = false;
			}
		}

		/// <summary>
		/// Filters the selection to AssemblyConital occurrences, which are the characteristics
		/// OnExecute removes.
		/// </summary>
		private IEnumerable<ICadGdtOccurrence> GetCharacteristicOccurrences()
		{
			return from occurrence in CurrentSelection.GetGdtOccurrences()
				where occurrence.Gdt.GdtType == GdtType.AssemblyConital
				select occurrence;
		}

		protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
		{
			// Passing createIfMissing false means a null result signals that the recipe holds no
			// planning args, and control falls to the query revert.
			IInspectionPlanningCmdArgs commandArgs = recipe.GetInspectionPlanningCmdArgs(createIfMissing: false);
			if (commandArgs == null)
			{
				recipe.RevertContainedQueryActions(CurrentSelection.SelectedRecipeQuery.ActionId, CadProduct, ECadCommandType.GenerateInspectionCharacteristic, progressTracker);
			}
			else
			{
				foreach (ICadGdtOccurrence item in GetCharacteristicOccurrences())
				{
					// Each GDT name is parsed as a GUID, so a name that is not GUID text makes
					// Guid.Parse throw.
					commandArgs.RemoveCharacteristic(Guid.Parse(item.Gdt.Name));
				}
				// Updating the counter before regenerating marks the changed records for the
				// regeneration that follows.
				commandArgs.IncrementAllRecordsUpdateCounter(includeHeavyUpdates: false);
				recipe.RegenerateSingleArg(commandArgs.ActionId, progressTracker);
			}
			// Both branches change the recipe, so the project is flagged unsaved either way.
			base.IsProjectSaved = false;
		}
	}
}
