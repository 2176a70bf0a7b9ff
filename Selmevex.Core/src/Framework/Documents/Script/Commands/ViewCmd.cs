using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	 /// <summary>
	 /// Command for creating/updating a View
	 /// </summary>
	public class ViewCmd : CadCommand
	{
		/// <summary>
		/// Creates a ViewCmd
		/// </summary>
		public ViewCmd() : base("ViewCmd", "", 0, 0)
		{
		}

		/// <summary>
		/// Creates a default Command Line Argument for this command.
		/// </summary>
		/// 
		/// <returns> default command line argument for this command </returns>
		public override ICommandArgs CreateCommandArgs()
		{
			return new ViewCmdArgs(CommandName);
		}

		/// <summary>
		/// Gets the command's name.
		/// </summary>
		/// 
		/// <returns> command's name </returns>
		public override string CommandName
		{
			get { return "ViewCmd"; }
		}

		public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
		{
			return SynchronizeViews(argsList, false, refreshErrorChecking);
		}

		/// <summary>
		/// With isUpdateRecipe false this runs as execution; RepairWarnings passes true. Views on
		/// the product end up matching the arguments in content, membership and order.
		/// </summary>
		private ICommandOutputArgs SynchronizeViews(IEnumerable<ICommandArgs> argsList, bool isUpdateRecipe, bool refreshErrorChecking)
		{
			ICadProduct product = CadProduct;
			// Without a product there is nothing to synchronize, so this counts as success.
			if (product == null)
				return CoreCommandOutputArgs.SucceededArgs;

			// Every argument must be a ViewCmdArgs, otherwise the cast throws.
			ViewCmdArgs[] viewArgs = argsList.Cast<ViewCmdArgs>().ToArray();

			bool hasDefaultView = false;

			// Create command output args that will be used to collect merge results.
			ICommandOutputArgs outputArgs = new CoreCommandOutputArgs() { Success = true };

			// Mark the existing user defined views.
			Dictionary<int, int> existingViews = new Dictionary<int, int>(viewArgs.Length);
			// Records each existing view's update count by action id, so each argument can later
			// be sorted into add, replace or unchanged.
			foreach (INamedView v in product.UserDefinedViews)
			{
				try
				{
					existingViews.Add(v.ActionId, v.UpdateCount);
				}
				catch (ArgumentException)
				{
					// Duplicate action ids are reported and skipped.
					Log.Log(Logging.LoggingLevel.ERROR, "error", string.Format("Duplicate action id '{0}' for user defined view '{1}'.", v.ActionId, v.PublishedName));
				}
			}

			ICadDocument transferDoc = CoreToolkitFactory.Instance.GetCadDocument();

			// Synchronize command args to views on the cad type
			foreach (ViewCmdArgs ca in viewArgs)
			{
				// Whatever an argument matches is removed from existingViews at the end of the
				// loop; the views still left over afterwards are deleted.
				INamedView view = ca.View;
				int actionId = view.ActionId;

				// Determine if this view is new.
				int previousUpdateCount;
				bool existed = existingViews.TryGetValue(actionId, out previousUpdateCount);

				// Only when involving this action (indirectly)?
				if (refreshErrorChecking)
				{
					// Check for scene graph path problems.
					view.Refresh(product, ca, ref outputArgs, isUpdateRecipe);
				}
				
				// View was modified or created after it was recorded into the document?
				if (!existed || view.UpdateCount > previousUpdateCount)
				{
					// A new or changed default view clears the default flag on imported views, so
					// only one default remains.
					if (view.IsDefault)
					{
						foreach (INamedView vv in product.ImportedViews)
						{
							vv.IsDefault = false;
						}

						hasDefaultView = true;
					}

					// A deep copy into the transfer document is stored, so the product never
					// shares the argument's view object.
					INamedView deepCopyView = view.DeepCopy(transferDoc);

					// Add or replace view
					if (existed)
					{
						product.ReplaceUserDefinedView(deepCopyView);
					}
					else
					{
						product.AddUserDefinedView(deepCopyView);
					}
				}

				// Remove from the dictionary of existing views.
				existingViews.Remove(actionId);
			}

			// Delete all remaining views.
			foreach (int actionId in existingViews.Keys)
			{
				product.RemoveUserDefinedView(actionId);
			}

			// Update the order of views on the cad type
			product.SortUserDefinedViews(viewArgs.Select(va => va.ActionId).ToArray());

			// Select a new default view.
			if (!hasDefaultView)
			{
				product.AutoAssignDefaultView();
			}

			return outputArgs;
		}

		public override void FixFingerprintEntityIds(ICadProduct cadProduct)
		{
			foreach (IViewCmdArgs ca in CommandArgsList)
			{
				ca.FixFingerprintEntityIds(cadProduct);
			}
		}

		public override void AddMissingFingerprintInformation(ICadProduct cadProduct)
		{
			foreach (IViewCmdArgs ca in CommandArgsList)
			{
				ca.AddMissingFingerprintInformation(cadProduct);
			}
		}

		public override void RepairWarnings(IList<CommandArgumentProblems> problemArguments, ICadDocument cadDocument, ICadScriptDocument recipe)
		{
			SynchronizeViews(CommandArgsList, true, true);
		}
	}
}
