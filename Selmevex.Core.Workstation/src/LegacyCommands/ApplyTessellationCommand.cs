/*
 * Enables and runs a tessellation action on the selected recipe components or on the selected
 * recipe query. The view model's CanEdit, the attached settings object and the selection each
 * trigger UpdateCanExecute, which enables the command only when applying would change something.
 * For Standard or Custom that means adding or updating tessellation; for Automatic it means
 * removing existing tessellation. OnExecute wraps its work in a fast-clear bracket on the refresh
 * controller. Standard or Custom builds new args, and every other type clears or reverts existing
 * Tessellate actions. OnPostExecute then drops property-value items from the selection and
 * refreshes the tree.
 */
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.CommonControls;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class ApplyTessellationCommand : SelectedEntityWatcher
	{
		/// <summary>
		/// Its CanEdit value gates UpdateCanExecute, and its changes arrive through
		/// OnViewModelPropertyChanged.
		/// </summary>
		private readonly SimplifyToolViewModel simplifyToolViewModel;

		/// <summary>
		/// Set only through the Settings setter, which keeps exactly one PropertyChanged
		/// subscription on the current object.
		/// </summary>
		private TessellationSettings tessellationSettings;

		public override string CommandName => "ApplyTessellationAction";

		/// <summary>
		/// Owned by this command instance and shared by OnExecute and ClearActions, so every
		/// modification goes through the same fast-clear bracket.
		/// </summary>
		private readonly ICadRefreshController refreshController = new CadRefreshController();

		public ApplyTessellationCommand(SimplifyToolViewModel viewModel)
			: base("Tessellate", "Apply a tessellation action to the recipe.")
		{
			simplifyToolViewModel = viewModel;
			viewModel.PropertyChanged += OnViewModelPropertyChanged;
		}

		private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Other view-model properties are ignored; only CanEdit affects whether the command
			// can run.
			if (e.PropertyName == "CanEdit")
			{
				UpdateCanExecute();
			}
		}

		/// <summary>
		/// The handler is detached from the old settings before the new ones are stored, so edits
		/// to a replaced settings object no longer recompute CanExecute.
		/// </summary>
		[CoreCommandParameter(new string[] { "UITessellationSettings", "InspectorTessellationSettings" })]
		public TessellationSettings Settings
		{
			set
			{
				if (tessellationSettings != null)
				{
					tessellationSettings.PropertyChanged -= OnSettingsPropertyChanged;
				}
				tessellationSettings = value;
				if (tessellationSettings != null)
				{
					tessellationSettings.PropertyChanged += OnSettingsPropertyChanged;
				}
				UpdateCanExecute();
			}
		}

		private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			UpdateCanExecute();
		}

		public override ExecutionType PreferredExecutionMode => ExecutionType.Thread;

		protected override void OnSelectionChanged()
		{
			UpdateCanExecute();
		}

		/// <summary>
		/// Any missing input, or CanEdit being false, disables the command. Otherwise the selected
		/// occurrences are checked first, then the selected query. For example, Custom with a
		/// FacetAngle differing from a component's stored args enables it, while Automatic with no
		/// stored args leaves it disabled because there is nothing to remove.
		/// </summary>
		private void UpdateCanExecute()
		{
			IRichSelection currentSelection = CurrentSelection;
			ICadProduct cadProduct = CadProduct;
			if (recipe != null && treeObjectProvider != null && currentSelection != null && cadProduct != null && tessellationSettings != null && simplifyToolViewModel.CanEdit)
			{
				ICadAssembly rootAssembly = cadProduct.RootAssembly;
				bool flag = false;
				foreach (ICadDagComponent item in from component in currentSelection.GetComponents()
					where component.TypeOfEntity == EntityType.Occurrence || component == rootAssembly
					select component)
				{
					// ActiveConfiguration skips every component and also skips the query check
					// below, so it never enables the command.
					if (tessellationSettings.TessellateType == TessellationType.ActiveConfiguration)
					{
						continue;
					}
					ITessellateCmdArgs existingArgs = recipe.GetTessellationCommandArgs(cadProduct, item);
					// A null existingArgs counts as different in HasDifferentSettings, so a
					// component with no tessellation yet enables Standard or Custom.
					if ((tessellationSettings.TessellateType != TessellationType.Automatic && HasDifferentSettings(tessellationSettings, existingArgs)) || (tessellationSettings.TessellateType == TessellationType.Automatic && existingArgs != null))
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					// The query is consulted only when no selected component already needs a
					// change.
					IQueryCmdArgs selectedQuery = currentSelection.SelectedRecipeQuery;
					if (selectedQuery != null && tessellationSettings.TessellateType != TessellationType.ActiveConfiguration)
					{
						// Only the first Tessellate action on the query is compared.
						ITessellateCmdArgs queryArgs = (ITessellateCmdArgs)selectedQuery.GetActions(ECadCommandType.Tessellate).FirstOrDefault();
						if ((tessellationSettings.TessellateType != TessellationType.Automatic && HasDifferentSettings(tessellationSettings, queryArgs)) || (tessellationSettings.TessellateType == TessellationType.Automatic && queryArgs != null))
						{
							flag = true;
						}
					}
				}
				base.CanExecute = flag;
			}
			else
			{
				base.CanExecute = false;
			}
		}

		protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
		{
			// EndFastClearAction sits in the finally block, so the bracket is closed even when a
			// step below throws.
			refreshController.BeginFastClearAction(recipe);
			try
			{
				ICadProduct cadProduct = CadProduct;
				IRichSelection currentSelection = CurrentSelection;
				IQueryCmdArgs queryCmdArgs = currentSelection.SelectedRecipeQuery;
				// Keyed by the component itself and used as a set for the ContainsKey lookups in
				// ClearActions. ToDictionary throws if the same component appears twice.
				Dictionary<ICadDagComponent, ICadDagComponent> dictionary = currentSelection.GetComponents().ToDictionary((ICadDagComponent component) => component);
				if (tessellationSettings.TessellateType == TessellationType.Standard || tessellationSettings.TessellateType == TessellationType.Custom)
				{
					progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Tessellating...", Array.Empty<object>()));
					if (queryCmdArgs == null)
					{
						// Parts and the root assembly get separate args, each carrying its own
						// fingerprint and applied to a one-entity list.
						foreach (ICadDagComponent item in from component in dictionary.Keys
							where component is ICadPart || component == cadProduct.RootAssembly
							select component)
						{
							progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Applying tessellation to '{0}'...", item.PublishedName));
							ITessellateCmdArgs tessellateCmdArgs = CreateTessellateArgs(tessellationSettings, item.Fingerprint);
							List<ICadEntity> entities = new List<ICadEntity>(1) { item };
							refreshController.ModifyAndRegenerate(tessellateCmdArgs, entities, EStickerType.ModelOperation, ECadCommandType.Tessellate, recipe);
						}
					}
					else
					{
						// Query args carry no fingerprint because the recipe applies them to every
						// match of the query.
						ITessellateCmdArgs queryTessellateArgs = CreateTessellateArgs(tessellationSettings, null);
						ICadCommandArgs[] cadCommandArgs = new ICadCommandArgs[1] { queryTessellateArgs };
						recipe.ApplyOrUpdateActionsOnQuery(queryCmdArgs, cadProduct, progressTracker.CreateSubtracker(), cadCommandArgs);
					}
				}
				else if (queryCmdArgs == null)
				{
					// Automatic and any other non-Standard, non-Custom type removes existing
					// tessellation instead of adding it.
					ClearActions(cadProduct, dictionary, ECadCommandType.Tessellate);
				}
				else
				{
					recipe.RevertContainedQueryActions(queryCmdArgs.ActionId, cadProduct, ECadCommandType.Tessellate, progressTracker.CreateSubtracker());
				}
				progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Completing {0} operation...", base.DisplayText));
			}
			finally
			{
				refreshController.EndFastClearAction(recipe, progressTracker);
			}
		}

		/// <summary>
		/// Scans every entity in the recipe that has a commandType action and clears only those
		/// whose entity is in the selection.
		/// </summary>
		private void ClearActions(ICadProduct cadProduct, Dictionary<ICadDagComponent, ICadDagComponent> components, ECadCommandType commandType)
		{
			foreach (KeyValuePair<ICadEntity, ICadCommandArgs> item in recipe.GetAllEntitiesWithActions(commandType, cadProduct))
			{
				if (components.ContainsKey((ICadDagComponent)item.Key))
				{
					refreshController.FastClearAction(recipe, item.Value);
				}
			}
		}

		/// <summary>
		/// Uses exact inequality on eleven fields, including TessellateType, so any difference at
		/// all counts as a change.
		/// </summary>
		private static bool HasDifferentSettings(TessellationSettings settings, ITessellateCmdArgs args)
		{
			if (args == null)
			{
				return true;
			}
			return settings.FacetAngle != args.FacetAngle || settings.FacetChordHeight != args.FacetChordHeight || settings.FacetMaxSize != args.FacetMaxSize || settings.MeshOptimizationPolygons != args.MeshOptimizationPolygons || settings.MeshOptimizationSmoothing != args.MeshOptimizationSmoothing || settings.MeshOptimizationPreserveColorBoundaries != args.MeshOptimizationPreserveColorBoundaries || settings.MeshOptimizationMinHoleSize != args.MeshOptimizationMinHoleSize || settings.MeshOptimizationMaxHoleSize != args.MeshOptimizationMaxHoleSize || settings.MeshOptimizationHolePlanarAngleTolerance != args.MeshOptimizationHolePlanarAngleTolerance || settings.IncorporateClippingPlanes != args.IncorporateClippingPlanes || settings.TessellateType != args.TessellateType;
		}

		/// <summary>
		/// Copies the same eleven fields that HasDifferentSettings compares. After applying, the
		/// stored args therefore match the settings and the command disables itself.
		/// </summary>
		private static ITessellateCmdArgs CreateTessellateArgs(TessellationSettings settings, ICoreFingerprint fingerprint)
		{
			return new TessellateCmdArgs("TessellateCmd")
			{
				Fingerprint = fingerprint,
				FacetAngle = settings.FacetAngle,
				FacetChordHeight = settings.FacetChordHeight,
				FacetMaxSize = settings.FacetMaxSize,
				MeshOptimizationPolygons = settings.MeshOptimizationPolygons,
				MeshOptimizationSmoothing = settings.MeshOptimizationSmoothing,
				MeshOptimizationPreserveColorBoundaries = settings.MeshOptimizationPreserveColorBoundaries,
				MeshOptimizationMinHoleSize = settings.MeshOptimizationMinHoleSize,
				MeshOptimizationMaxHoleSize = settings.MeshOptimizationMaxHoleSize,
				MeshOptimizationHolePlanarAngleTolerance = settings.MeshOptimizationHolePlanarAngleTolerance,
				IncorporateClippingPlanes = settings.IncorporateClippingPlanes,
				TessellateType = settings.TessellateType
			};
		}

		protected override void OnPostExecute(IUserInputService userInputService)
		{
			// Property-value items are removed before the tree is refreshed.
			CurrentSelection.RemoveItemsWithEntityType(EntityType.PropertyValue);
			userInputService.HandlePostToolApply(CoreScriptOutputArgs.SucceededArgs, refreshTree: true);
		}
	}
}
