using System;
using System.IO;
using System.Linq;
using CoreServiceAPI.Controllers;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;
using Xunit;

namespace Selmevex.WebServices.Tests
{
    /// <summary>
    /// What the Recipes routes do after their licence check: list a recipe's settings, replace
    /// them, and deploy, find and delete recipes by name.
    /// </summary>
    [Collection(WebServerCollection.Name)]
    public class RecipeBehindLicenceTests
    {
        public RecipeBehindLicenceTests(WebServerFixture web)
        {
        }

        private static ICadScriptDocument LoadPump()
        {
            return CadScriptDocument.BuildFromXmlText(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pump.cax")), false);
        }

        [Fact]
        public void SettingsAreListedAndReplacedAsTheRecipesRoutesDo()
        {
            ICadScriptDocument script = LoadPump();
            var lister = new GetRecipeSettingsVisitor();
            script.AcceptVisitor(lister);
            RecipeSetting import = lister.TransformAvailableSettingsToRecipeSettings().First(s => s.ActionType == "Import" && s.SettingName == string.Empty);
            Assert.Equal(1, import.SequenceNumber);

            // A setting sent back as the GET lists it (GET api/Recipes?recipeName=, then POST api/Recipes).
            var replacer = new FindAndReplaceRecipeVisitor();
            replacer.AddFindAndReplaceItem(import.ActionId, RecipeUpdateSetting.GetActionType(import.ActionType),
                string.IsNullOrEmpty(import.FormatId) ? FormatId.WildcardId : new FormatId(import.FormatId), import.SequenceNumber,
                null, import.SettingValue, "/tmp/other.cgx");
            script.AcceptVisitor(replacer);
            Assert.Equal(1, replacer.NumberOfReplacementsMade);

            var again = new GetRecipeSettingsVisitor();
            script.AcceptVisitor(again);
            Assert.Equal("/tmp/other.cgx", again.TransformAvailableSettingsToRecipeSettings().First(s => s.ActionId == import.ActionId && s.SettingName == string.Empty).SettingValue);

            // An unknown action type matches nothing: the route answers "not found in the recipe".
            var unknown = new FindAndReplaceRecipeVisitor();
            unknown.AddFindAndReplaceItem(-1, RecipeUpdateSetting.GetActionType("NoSuchAction"), FormatId.WildcardId, -1, null, null, "x");
            script.AcceptVisitor(unknown);
            Assert.Equal(0, unknown.NumberOfReplacementsMade);
        }

        [Fact]
        public void RecipesAreDeployedFoundAndDeletedByName()
        {
            string connection = ConnectionManager.ConnectionString;
            string name = "deploy-" + Guid.NewGuid();
            Guid id = Guid.Empty;

            // PUT api/Recipes/{name}: a new name gets a new id.
            PublishingHelpers.UpdateOrOverwriteRecipe(name, LoadPump(), ref id, connection, false);
            Assert.NotEqual(Guid.Empty, id);
            Assert.Equal(id, PublishingHelpers.GetRecipeId(connection, name));
            Assert.Contains(PublishingHelpers.GetRecipes(connection), r => r.Name == name && r.Id == id);
            Assert.Equal(name, PublishingHelpers.GetRecipeByName(name, connection).Name);

            // DELETE api/Recipes/{name}; a second DELETE finds no id (404).
            PublishingHelpers.DeleteRecipe(connection, id);
            Assert.Equal(Guid.Empty, PublishingHelpers.GetRecipeId(connection, name));
        }
    }
}
