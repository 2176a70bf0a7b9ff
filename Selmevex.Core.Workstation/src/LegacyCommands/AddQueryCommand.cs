/*
 * Appends the current query settings to the recipe as a new query command, then copies the
 * recipe's query information onto the CAD product.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Utility;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class AddQueryCommand : QuerySaver
    {
        public AddQueryCommand(bool isRecipeQueryCreator)
            : base("Add Query", "Adds the query to the recipe.")
        {
            // Set once here: true makes every query this instance adds a RecipeQuery, false makes
            // it a UserQuery.
            _isRecipeQueryCreator = isRecipeQueryCreator;
        }
        private readonly bool _isRecipeQueryCreator;

        public override string CommandName
        {
            get { return "AddQuery"; }
        }
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            var queryCmdArgs = new QueryCmdArgs("QueryCmd")
            {
                Name = recipe.GenerateNextQueryName(),
                Query = query.DeepCopy(),
                Category = ((_isRecipeQueryCreator) ? QueryCategory.RecipeQuery : QueryCategory.UserQuery)
            };

            recipe.AddCommandArg(queryCmdArgs);

            QueryHelpers.CopyQueryInfoToCadDocument(recipe.Queries, CadProduct);
        }
        protected override bool OnEvaluateCanExecute()
        {
            // Adds no rule of its own, so the base null and bad-query checks alone decide
            // enabling.
            return true;
        }
    }
}
