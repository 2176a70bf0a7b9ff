using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation;
using Selmevex.Core.Workstation.LegacyCommands;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// Plug-ins added and refreshed, and an automation recipe deployed to the local web API, through
    /// the commands MainWindow registers (Trans_AddPlugIns, Trans_RefreshPlugIns,
    /// Trans_DeployAutomationRecipe). Publishing to MBE web stops at its licence bit, and what lies
    /// behind it needs the MBE web format and WPF, neither of which runs here.
    /// </summary>
    public class PlugInsDeployPublishTests
    {
        private const string PlugInId = "5d0b6a4e-2f43-4c2a-9b8e-7a1f0c3d2e61";

        [Fact]
        public void PlugInsAreFoundAddedAndRefreshed()
        {
            CoreToolkitFactory.Instance.SetCadDocument(new CadDocument());
            var userInput = new TestUserInputService { RecordErrors = true };
            var container = new CoreScriptDocument();
            container.AddCommand("Trans_AddPlugIns", new AddPlugInsCommand());
            container.AddCommand("Trans_RefreshPlugIns", new RefreshPlugInsCommand());
            container.SetVariable(CoreScriptDocument.UserInputServiceVariable, userInput);
            ICadScriptDocument recipe = CadScriptDocument.BuildFromXmlText(File.ReadAllText(Examples.FullPath("pump.cax")), false);
            container.SetVariable("Recipe", recipe);

            // The factory offers the plug-in below (a class with a Guid in an assembly built on the core).
            SdkPlugInInfo plugIn = Assert.Single(CoreToolkitFactory.Instance.GetAllSdkPlugIns(), p => p.Id == new Guid(PlugInId));
            Assert.Equal("Part numbers", plugIn.DisplayName);
            Assert.IsType<PartNumbersPlugIn>(plugIn.PlugIn);

            // A plug-in step is the SDK's ExecutePlugInsCmd, loaded from CoreSdkApi.dll beside the
            // program, which no file of the project holds: adding ends in the command set's message.
            Assert.False(container.ExecuteCommand("Trans_AddPlugIns"));
            Assert.Contains("Unable to load CoreSdkApi.dll and/or ExecutePlugInsCmd from " + CoreFileUtility.GetRootPath(), Assert.Single(userInput.Errors));
            Assert.Empty(recipe.PlugInActions);

            // Refreshing replays the recipe's plug-in steps (none) and reports nothing.
            userInput.Errors.Clear();
            Assert.True(container.ExecuteCommand("Trans_RefreshPlugIns"));
            Assert.Empty(userInput.Errors);
        }

        [Fact]
        public void DeployingARecipeEndsInTheWebApisLicenceRefusal()
        {
            using (var host = new MonoHosts())
            {
                // The daemon and the /coreservice web API on 127.0.0.1, from the programs hosts.txt
                // names (see the test project).
                string[] hosts = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hosts.txt"));
                host.StartDaemon(hosts[0]);
                Uri address = host.StartWebServer(hosts[1], "/coreservice:" + hosts[2] + "coreservice");
                // The server address is the workstation's setting, pointed at this machine's web API.
                var preferences = new CoreIdePreferences { SelmevexCoreServerUrl = address };
                var userInput = new TestUserInputService { RecordErrors = true };
                var container = new CoreScriptDocument();
                container.AddCommand("Trans_DeployAutomationRecipe", new DeployAutomationRecipeCommand());
                container.SetVariable(CoreScriptDocument.UserInputServiceVariable, userInput);
                container.SetVariable("Ide_GeneralPreferences", preferences);
                container.SetVariable("CurrentProjectFileName", Examples.FullPath("pump.cax"));
                ICadScriptDocument recipe = CadScriptDocument.BuildFromXmlText(File.ReadAllText(Examples.FullPath("pump.cax")), false);
                container.SetVariable("Recipe", recipe);

                // GET api/recipes (for the name prompt) is refused by the web API's licence check, so
                // the command stops before asking for a name.
                Assert.False(container.ExecuteCommand("Trans_DeployAutomationRecipe"));
                string error = Assert.Single(userInput.Errors);
                Assert.StartsWith("An error occurred when calling Recipes web service on server " + address, error);
                Assert.Contains("Required license to run Web Service could not be obtained", error);
                Assert.Null(userInput.RecipeNamePrompt);

                // The deployment itself (PUT api/recipes/{name} with the replay script) meets the same check.
                ICadScriptDocument replay = recipe.PrepareReplayScript(ECadCommandType.TopAssemblyLoad, ECadCommandType.PreExportObjectModel, null);
                string putError = new SchedulerDataService(preferences).DeployAutomationDocument("pump", replay);
                Assert.Contains("Required license to run Web Service could not be obtained", putError);
                Assert.Equal("Recipe name must be specified.", new SchedulerDataService(preferences).DeployAutomationDocument("", replay));
            }
        }

        [Fact]
        public void PublishingToMbeWebStopsAtTheEnterpriseLicence()
        {
            var userInput = new TestUserInputService { RecordErrors = true };
            var container = new CoreScriptDocument();
            PumpProject.Open(container, userInput, new BasicSelection());
            container.AddCommand("Trans_ExportToMBEWeb", new PublishToMBEWebCommand());

            // The licence server refuses the enterprise bit: the command tells so and publishes nothing.
            Assert.False(container.ExecuteCommand("Trans_ExportToMBEWeb"));
            Assert.StartsWith("An enterprise license is required", Assert.Single(userInput.Information));
            Assert.Empty(userInput.Errors);
        }

        /// <summary>An SDK plug-in as the toolkit factory finds one.</summary>
        [Guid(PlugInId)]
        [DisplayName("Part numbers")]
        public class PartNumbersPlugIn
        {
        }
    }
}
