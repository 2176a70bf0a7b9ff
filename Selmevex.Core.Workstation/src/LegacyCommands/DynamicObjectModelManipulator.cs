/*
 * Base for commands that add, update or remove attribute settings in a recipe. Three parameter
 * setters (recipe, the existing settings' action id, and the new UI settings) each call the
 * abstract EvaluateCanExecute, so subclasses recompute enablement as each input arrives. Existing
 * settings are found by existingActionId and new ones are held in uiAttributeSettings. The helpers
 * compare the two to find dropped attributes, or find the recipe's attribute usages that the
 * existing settings provide. The mutating helpers clear the saved flag, and adding regenerates two
 * script stages and refreshes queries against the current CAD product.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public abstract class DynamicObjectModelManipulator : CoreCommand
    {
        protected ICadScriptDocument recipe;
        protected IAddAttributesCmdArgs uiAttributeSettings;
        private bool isProjectSaved;
        /// <summary>
        /// Set only by AddUserInterfaceSettingsToRecipe, from the PreLoadAssemblyOccurrence
        /// regeneration, for subclasses to inspect.
        /// </summary>
        protected IScriptOutputArgs addUserInterfaceSettingsToRecipeOutput;
        /// <summary>
        /// Action id of the settings already in the recipe, resolved by getExistingSettings.
        /// </summary>
        protected int existingActionId;

        protected DynamicObjectModelManipulator(string displayText, string detailedDisplayText)
            : base(displayText, detailedDisplayText)
        { }

        #region Command Parameters

        [CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
        public bool IsProjectSaved
        {
            get
            {
                return isProjectSaved;
            }
            set { isProjectSaved = value; }
        }

        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument RecipeParameter
        {
            set
            {
                recipe = value;
                EvaluateCanExecute();
            }
        }

        [CoreCommandParameter("SelectedDeploymentSettingsActionId", "SelectedDeploymentSettingsActionId")]
        public int SelectedDeploymentSettingsActionIdParameter
        {
            set
            {
                existingActionId = value;
                EvaluateCanExecute();
            }
        }

        [CoreCommandParameter("UserInterfaceAttributeSettings", "UserInterfaceAttributeSettings")]
        public IAddAttributesCmdArgs UserInterfaceAttributeSettingsParameter
        {
            set
            {
                uiAttributeSettings = value;
                EvaluateCanExecute();
            }
        }

        #endregion Command Parameters

        private ICadProduct cadProduct
        {
            get
            {
                var cadDocument = CoreToolkitFactory.Instance.GetCadDocument();
                return cadDocument?.GetProduct();
            }
        }

        /// <summary>
        /// Needs both recipe and uiAttributeSettings to be set. True when the recipe holds a data
        /// connector matching the new settings' DataConnectorId and ActionId.
        /// </summary>
        protected bool DataConnectorExistsInRecipe
        {
            get { return recipe.GetAttributeDataConnector(uiAttributeSettings.DataConnectorId, uiAttributeSettings.ActionId) != null; }
        }

        /// <summary>
        /// Called from every parameter setter, so implementations must cope with inputs that are
        /// still null.
        /// </summary>
        protected abstract void EvaluateCanExecute();

        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        protected void AddUserInterfaceSettingsToRecipe()
        {
            // Writes the backing field directly, so the IsProjectSaved getter reports false
            // afterwards.
            isProjectSaved = false;
            recipe.AddCommandArg(uiAttributeSettings);

            ProgressTracker progressTracker = new ProgressTracker();
            // Each regeneration uses the same command type as its start and end, so only that
            // single stage is rebuilt. Only the first call's output is kept.
            addUserInterfaceSettingsToRecipeOutput = recipe.RegenerateScript(ECadCommandType.PreLoadAssemblyOccurrence, ECadCommandType.PreLoadAssemblyOccurrence, progressTracker);
            recipe.RegenerateScript(ECadCommandType.PreGetModelSummary, ECadCommandType.PreGetModelSummary, new ProgressTracker());
            // Runs after both regenerations, against the current CAD product, which is null when
            // no document is open.
            recipe.RefreshQueries(cadProduct, new ProgressTracker(), true);
        }

        protected IEnumerable<DynamicObjectTypeAttributeIdTuple> GetAttributesToBeRemoved()
        {
            List<DynamicObjectTypeAttributeIdTuple> attributesToBeRemoved =
                new List<DynamicObjectTypeAttributeIdTuple>();
            IAddAttributesCmdArgs existingSettings = getExistingSettings();

            // Returns an empty list unless a matching connector exists and existing settings are
            // found.
            if (DataConnectorExistsInRecipe && existingSettings != null)
            {
                foreach (DynamicObjectTypeAttributeIdTuple existingSettingTuple in existingSettings.AttributeTuples)
                {
                    // Keeps existing tuples that no new tuple equals. For example, existing
                    // {A,B,C} and new {A,C} give {B}.
                    if (uiAttributeSettings.AttributeTuples.All(tuple => !tuple.Equals(existingSettingTuple)))
                    {
                        attributesToBeRemoved.Add(existingSettingTuple);
                    }
                }
            }

            return attributesToBeRemoved;
        }

        /// <summary>
        /// Only clears the flag and adds the current settings; it does not remove the existing ones
        /// itself.
        /// </summary>
        protected void UpdateSettingsInRecipe()
        {
            isProjectSaved = false;

            AddUserInterfaceSettingsToRecipe();
        }

        /// <summary>
        /// Queries are refreshed only when asked, and the refresh runs after the removal.
        /// </summary>
        protected void RemoveExistingSettingsFromRecipe(bool refreshQueries = false)
        {
            isProjectSaved = false;
            IAddAttributesCmdArgs existingSettings = getExistingSettings();
            recipe.RemoveCommandArg(existingSettings);

            if (refreshQueries)
            {
                recipe.RefreshQueries(cadProduct, new ProgressTracker(), true);
            }
        }

        private IAddAttributesCmdArgs getExistingSettings()
        {
            // Null when the id matches no argument or an argument of another type.
            return recipe.GetCommandArgByActionId(existingActionId) as IAddAttributesCmdArgs;
        }

        /// <summary>
        /// Returns the recipe's attribute usages whose AttributeId appears among the existing
        /// settings' records, or an empty list when there are no existing settings.
        /// </summary>
        protected List<AttributeUsage> GetExternalAttributeUsagesThatAreProvidedByTheSelectedConnector()
        {
            var selectedAttributeSettings = getExistingSettings();
            List<AttributeUsage> usedExternalAttributUsages =
                new List<AttributeUsage>();

            if (selectedAttributeSettings != null)
            {
                foreach (AttributeUsage externalAttributeUsage in AttributeUsageHelper.GetAttributeUsages(recipe))
                {
                    if (selectedAttributeSettings.AttributeRecords.Any(record => record.AttributeId == externalAttributeUsage.AttributeId))
                    {
                        usedExternalAttributUsages.Add(externalAttributeUsage);
                    }
                }
            }

            return usedExternalAttributUsages;
        }
    }
}
