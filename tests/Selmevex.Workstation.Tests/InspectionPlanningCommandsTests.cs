using System;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.LegacyCommands;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// The inspection planning job: delete a characteristic and clear the plan through the commands
    /// registered in the container. Adding one through AddInspectionCharacteristicCommand needs the
    /// renderer's camera (a WPF view), so the characteristic is added with the helper that command calls.
    /// </summary>
    public class InspectionPlanningCommandsTests
    {
        [Fact]
        public void DeleteACharacteristicAndClearThePlan()
        {
            // The pump project gives the plan a product with a root assembly to number balloons in.
            var container = new CoreScriptDocument();
            var recipe = PumpProject.Open(container, new TestUserInputService(), new BasicSelection()).Recipe;
            var product = CoreToolkitFactory.Instance.GetCadDocument().GetProduct();
            var tree = new CountingTree();
            container.AddCommand("Trans_DeleteInspectionCharacteristic", new DeleteInspectionCharacteristicCommand());
            container.AddCommand("Trans_ClearInspectionPlan", new ClearInspectionPlanCommand());
            container.SetVariable("AssemblyTreeObsolete", tree);

            Guid first = AddCharacteristic(recipe, product);
            Guid second = AddCharacteristic(recipe, product);
            Assert.NotNull(product.InspectionPlanning.GetCharacteristicById(first));

            Assert.True(container.ExecuteCommand("Trans_DeleteInspectionCharacteristic", first));
            // The pump recipe brings a characteristic of its own, which stays.
            var left = recipe.GetInspectionPlanningCmdArgs(false).UserDefinedInspectionPlan.Select(c => c.Id).ToList();
            Assert.DoesNotContain(first, left);
            Assert.Contains(second, left);
            Assert.Null(product.InspectionPlanning.GetCharacteristicById(first));

            Assert.True(container.ExecuteCommand("Trans_ClearInspectionPlan"));
            Assert.Null(recipe.GetInspectionPlanningCmdArgs(false));
            Assert.Equal(2, tree.Paused);
            Assert.Equal(2, tree.Resumed);
        }

        private static Guid AddCharacteristic(ICadScriptDocument recipe, ICadProduct product)
        {
            var args = recipe.GetInspectionPlanningCmdArgs(true);
            bool outsideViews;
            Guid id = InspectionPlanningHelpers.AddInspectionCharacteristic(Guid.Empty, null, new InspectionPlanningRecordAssociation[0],
                product, out outsideViews, null, args, null, false, null);
            recipe.RegenerateSingleArg(args.ActionId, new ProgressTracker());
            return id;
        }

        /// <summary>Counts the pauses and resumes of the assembly tree's updates.</summary>
        private sealed class CountingTree : ISelmevexTreeControlObsolete
        {
            public int Paused { get; private set; }

            public int Resumed { get; private set; }

            public void PauseUpdates() => Paused++;

            public void ResumeUpdates() => Resumed++;
        }
    }
}
