/*
 * Sends a replay form of the current recipe to the server under a name the user picks. Enablement
 * follows the recipe: the Recipe setter moves the DocumentModified subscription to the new
 * document and re-checks CanExecute, which is false for a null or empty recipe. OnPreExecute
 * fetches the existing recipe names from the server and lets the user choose or edit a name seeded
 * from the project file name. It stops on a fetch error or a null name. OnExecute builds the
 * replay script and deploys it, keeping any error text that OnPostExecute then reports. recipeName
 * and errorMessages are carried between these steps, so they depend on that call order.
 */
using System;
using System.IO;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class DeployAutomationRecipeCommand : CoreCommand
    {
        private string errorMessages;
        private IGeneralApplicationPreferences generalPreferences;
        private ICadScriptDocument recipe;
        private string recipeName;
        private string currentProjectName;

        public override string CommandName => "DeployAutomationRecipe";

        public DeployAutomationRecipeCommand()
            : base("&Deploy Automation Recipe...", "Deploys the automation recipe to Core Server")
        { }

        public override ExecutionType PreferredExecutionMode { get { return ExecutionType.Sequential; } }

        #region Command Parameters

        [CoreCommandParameter("CurrentProjectFileName", "CurrentProjectFileName")]
        public string CurrentProjectFileName
        {
            set { currentProjectName = value; }
        }

        [CoreCommandParameter("GeneralPreferences", "Ide_GeneralPreferences")]
        public IGeneralApplicationPreferences GeneralPreferencesParameter
        {
            set
            {
                generalPreferences = value;
            }
        }

        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument Recipe
        {
            get
            {
                return recipe;
            }
            set
            {
                // Unsubscribes from the previous document first, so edits to a recipe that is no
                // longer assigned stop changing CanExecute.
                if (recipe != null)
                {
                    recipe.DocumentModified -= documentChangedEvent;
                }
                recipe = value;
                if (recipe != null)
                {
                    recipe.DocumentModified += documentChangedEvent;
                }
                // Assigning a different document changes enablement without any modify event, so
                // the check runs here as well.
                evaluateCanExecute();
            }
        }

        #endregion Command Parameters

        private void documentChangedEvent(object sender, EventArgs e)
        {
            evaluateCanExecute();
        }

        private void evaluateCanExecute()
        {
            CanExecute = Recipe != null && !Recipe.IsEmpty;
        }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            SchedulerDataService schedulerDataService = 
                new SchedulerDataService(generalPreferences);

            // Seeds the dialog before the server call. For example, a project file "Bracket.proj"
            // gives "Bracket".
            recipeName = defaultRecipeName();
            // A non-empty return string signals failure, and allRecipes is then not used.
            string getRecipeError = schedulerDataService.GetAllRecipes(out var allRecipes);

            if (!string.IsNullOrEmpty(getRecipeError))
            {
                userInputService.ShowErrorMessage(getRecipeError);
                return false;
            }

            // recipeName is passed by ref, so the dialog can replace the seeded name; a null
            // afterwards stops the command.
            userInputService.GetRecipeNameToDeploy(
                "Deploy Recipe To Server", allRecipes, ref recipeName);

            return recipeName != null;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            SchedulerDataService schedulerDataService =
                new SchedulerDataService(generalPreferences);
            // This local shadows the field. The replay script spans TopAssemblyLoad to
            // PreExportObjectModel, and it is this result, not the field, that gets deployed.
            ICadScriptDocument recipe =
                this.recipe
                    .PrepareReplayScript(ECadCommandType.TopAssemblyLoad, ECadCommandType.PreExportObjectModel, null);

            // A null or empty result counts as success in OnPostExecute.
            errorMessages =
                schedulerDataService.DeployAutomationDocument(recipeName, recipe);
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            if (string.IsNullOrEmpty(errorMessages))
            {
                userInputService.ShowInformationMessage("Recipe '" + recipeName + "' deployed successfully to Selmevex Core Server.");
            }
            else
            {
                userInputService.ShowErrorMessage(errorMessages, "Deploy Error");
            }
        }

        /// <summary>
        /// Returns "New Project" when no project file name was supplied. Otherwise it returns the
        /// name without its directory and extension.
        /// </summary>
        private string defaultRecipeName()
        {
            if(string.IsNullOrEmpty(currentProjectName))
            {
                return "New Project";
            }

            return Path.GetFileNameWithoutExtension(currentProjectName);
        }
    }
}
