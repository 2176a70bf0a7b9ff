using System;
using System.Linq;
using System.Reflection;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.LegacyCommands;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// The inspection planning job, the rest of it: assign tolerances to a characteristic, split
    /// one, and generate characteristics from a recipe query, through the commands registered and
    /// the variables seeded as InspectionPlanningTabController and QueryController do, on the pump
    /// project. The tab controller itself shows characteristic images (WPF) and is not run.
    /// </summary>
    public class InspectionPlanningAssignSplitTests
    {
        [Fact]
        public void AssignAToleranceToACharacteristic()
        {
            var ws = Planning.Open();
            var container = ws.App.CommandContainer;
            Guid id = ws.AddCharacteristic();
            var position = ws.GdtOccurrence("Position");
            var balloon = ws.BalloonOccurrence(id);

            container.SetVariable("SelectedInspectionCharacteristicId", id);
            ws.Selection.Add(RichSelection.MakeSelectedItemFromOccurrence(position));
            Assert.True(container.ExecuteCommand("Trans_AssignToInspectionCharacteristic"));

            var record = ws.Product.InspectionPlanning.GetCharacteristicById(id);
            Assert.Equal(new IFingerprintable[] { position }, record.Associations.ToArray());
            // The camera is the view that shows the tolerance.
            Assert.Equal("Front", record.AssociatedView.Name);

            // The same tolerance with the characteristic's own balloon is the same assignment: the
            // balloon is left out, so assigning again is not offered.
            ws.Selection.Add(RichSelection.MakeSelectedItemFromOccurrence(ws.BalloonOccurrence(id)));
            Assert.False(container.ExecuteCommand("Trans_AssignToInspectionCharacteristic"));
            // The plan was regenerated: its balloon was updated, not drawn again.
            Assert.Equal(balloon.Id, ws.BalloonOccurrence(id).Id);
        }

        [Fact]
        public void SplitACharacteristicIntoItsFaceGroups()
        {
            var ws = Planning.Open();
            // The bolt gets two faces apart from each other, both toleranced by the position.
            var bolt = ws.Product.Parts.Single(p => p.Name == "Bolt");
            bolt.SetMesh("split", TwoSquares(), new MeshControls(), 0, false, 0).PopulateVizFaceData(bolt);
            var position = ws.GdtOccurrence("Position");
            foreach (var face in bolt.GetFaces())
            {
                position.Gdt.AddGdtAssociation(CoreEntityIdFactory.CreateCoreEntityId(face));
            }
            Guid id = ws.AddCharacteristic(position);

            Assert.True(ws.App.CommandContainer.ExecuteCommand("Trans_SplitInspectionCharacteristic", id));

            var children = ws.Product.InspectionPlanning.InspectionPlan.Where(r => r.ParentId == id).ToArray();
            Assert.Equal(2, children.Length);
            Assert.All(children, c => Assert.Equal("Face", c.Details.Type));
            Assert.Equal(new[] { 1, 2 }, children.Select(c => ((ICadFace)c.Associations.Single()).FacePid).OrderBy(p => p));
        }

        [Fact]
        public void GenerateCharacteristicsFromAQueryAndClearThem()
        {
            var ws = Planning.Open();
            var container = ws.App.CommandContainer;
            // The pump's own generation on the position tolerance is taken out: a later generation
            // replaces the plan the query's makes.
            ws.Recipe.RemoveCommandArg(ws.Recipe.FindFirstCommandWithName("GenerateInspectionCharacteristicCmd").CommandArgsList.Single());
            // A recipe query finding every tolerance (none has a nominal value here), selected in
            // the query list.
            var find = new QueryExpression();
            find.AddGroup();
            find.AddToken(new QueryToken
            {
                ObjectTypeId = StandardDynamicObjectTypes.GdtType.Id,
                Lbaid = LateBindingAttributeIdResolver.CreateLateBindingAttributeId(StandardDynamicObjectTypes.GdtType.Id, "Nominal"),
                Operator = QueryOperator.IsNull
            });
            container.SetVariable("QuerySettings", find);
            Assert.True(container.ExecuteCommand("Trans_AddQuery"));
            var query = ws.Recipe.Queries.Last();
            ws.Selection.Add(new SelectedItem(EntityType.Query, query.ActionId));

            // The automation panel's settings, as the tab controller publishes them.
            container.SetVariable<IGenerateInspectionCharacteristicCmdArgs>("InspectionPlanSettings",
                new GenerateInspectionCharacteristicCmdArgs("GenerateInspectionCharacteristicCmd") { InspectionClass = "Critical", IsKeyCharacteristic = true });
            Assert.True(container.ExecuteCommand("Trans_ApplyInspectionPlanGenerationToQuery"));

            // The manual plan gave way (the user agreed) to the one the query generates.
            Assert.Null(ws.Recipe.GetInspectionPlanningCmdArgs(false));
            Assert.True(query.HasAction(ECadCommandType.GenerateInspectionCharacteristic));
            // One characteristic per tolerance found; the plan's balloons, found too, get none.
            var flatness = ws.GdtOccurrence("Flatness");
            var generated = ws.Product.InspectionPlanning.InspectionPlan.ToArray();
            Assert.Equal(new[] { "Flatness", "Position" }, generated.Select(r => ((ICadGdtOccurrence)r.Associations.Single()).Gdt.Name).OrderBy(n => n));
            Assert.All(generated, r => Assert.Equal("Critical", r.Details.InspectionClass));
            // Selected again, the query already holds these settings: applying them is not offered.
            ws.Selection.Clear();
            ws.Selection.Add(new SelectedItem(EntityType.Query, query.ActionId));
            Assert.False(container.ExecuteCommand("Trans_ApplyInspectionPlanGenerationToQuery"));

            // Generation switched off in the panel removes the query's action and its characteristics.
            container.SetVariable<IGenerateInspectionCharacteristicCmdArgs>("InspectionPlanSettings", null);
            Assert.True(container.ExecuteCommand("Trans_ApplyInspectionPlanGenerationToQuery"));
            Assert.False(query.HasAction(ECadCommandType.GenerateInspectionCharacteristic));
            Assert.DoesNotContain(ws.Product.InspectionPlanning.InspectionPlan, r => r.Associations.Contains(flatness));

            // Applied again, the query's action is cleared from the query list's menu instead.
            container.SetVariable<IGenerateInspectionCharacteristicCmdArgs>("InspectionPlanSettings",
                new GenerateInspectionCharacteristicCmdArgs("GenerateInspectionCharacteristicCmd") { InspectionClass = "Minor" });
            Assert.True(container.ExecuteCommand("Trans_ApplyInspectionPlanGenerationToQuery"));
            Assert.True(container.ExecuteCommand("Trans_ClearGenerateInspectionCharacteristicAction"));
            Assert.False(query.HasAction(ECadCommandType.GenerateInspectionCharacteristic));
            Assert.DoesNotContain(ws.Product.InspectionPlanning.InspectionPlan, r => r.Associations.Contains(flatness));
            Assert.True(ws.Tree.TreeObjects.RaiseListChangedEvents);
        }

        [Fact]
        public void ClearASelectedGeneratedCharacteristic()
        {
            var ws = Planning.Open();
            var container = ws.App.CommandContainer;
            // The pump's generation on the position tolerance drew the plan's generated balloon.
            var generated = ws.Product.InspectionPlanning.InspectionPlan.Single(r => r.Associations.Contains(ws.GdtOccurrence("Position")));
            ws.Selection.Add(RichSelection.MakeSelectedItemFromOccurrence(ws.BalloonOccurrence(generated.Id)));

            Assert.True(container.ExecuteCommand("Trans_ClearGenerateInspectionCharacteristicAction"));

            // The plan was regenerated from the manual records alone: the generated
            // characteristic and its balloon are gone, the manual flatness is back.
            Assert.DoesNotContain(ws.Product.InspectionPlanning.InspectionPlan, r => r.Id == generated.Id);
            Assert.DoesNotContain(ws.Product.AllNonComponentOccurrences.OfType<ICadGdtOccurrence>(), o => o.Gdt.Name == generated.Id.ToString());
            var manual = ws.Product.InspectionPlanning.InspectionPlan.Single();
            // A manual balloon is no generated characteristic: clearing it is not offered.
            ws.Selection.Clear();
            ws.Selection.Add(RichSelection.MakeSelectedItemFromOccurrence(ws.BalloonOccurrence(manual.Id)));
            Assert.False(container.ExecuteCommand("Trans_ClearGenerateInspectionCharacteristicAction"));
        }

        /// <summary>Two 10 mm squares 10 mm apart in the XY plane, faces 1 and 2, sharing no edge.</summary>
        private static PartMesh TwoSquares()
        {
            var mesh = new PartMesh();
            mesh.NormalList.Add(new Coords3f(0f, 0f, 1f));
            for (int pid = 1; pid <= 2; pid++)
            {
                float x = (pid - 1) * 0.02f;
                var face = new TriStripFace { FacePid = pid };
                var strip = new TriStrip();
                foreach (var corner in new[] { new Coords3f(x, 0f, 0f), new Coords3f(x + 0.01f, 0f, 0f), new Coords3f(x, 0.01f, 0f), new Coords3f(x + 0.01f, 0.01f, 0f) })
                {
                    mesh.PositionList.Add(corner);
                    mesh.Vertex2PositionMap.Add(mesh.PositionList.Count - 1);
                    mesh.Vertex2NormalMap.Add(0);
                    strip.vertexList.Add(mesh.Vertex2PositionMap.Count - 1);
                }
                face.StripData.Add(strip);
                mesh.TriStripFaceList.Add(face);
            }
            return mesh;
        }

        /// <summary>
        /// The pump project opened in the application controller's container, with the planning
        /// commands registered as the inspection planning tab and the query list register them.
        /// </summary>
        private sealed class Planning
        {
            public Selmevex.Core.Workstation.Controllers.AppController App { get; private set; }

            public ICadScriptDocument Recipe { get; private set; }

            public ICadProduct Product { get; private set; }

            public BasicSelection Selection { get; private set; }

            public Selmevex.Core.Component.UI.Implementation.DataObjects.TreeObjectProvider Tree { get; private set; }

            public static Planning Open()
            {
                var pump = QueryUpdateReorderFindTests.PumpWorkstation.Open();
                var ws = new Planning { App = pump.App, Recipe = pump.Recipe, Product = pump.Product, Selection = pump.Selection, Tree = pump.Tree };
                var container = ws.App.CommandContainer;
                container.SetVariable<ICoreRenderer>("RenderView", DispatchProxy.Create<ICoreRenderer, FixedCamera>());

                container.SetVariable<IGenerateInspectionCharacteristicCmdArgs>("InspectionPlanSettings", null);
                container.SetVariable<Guid>("CreatedInspectionCharacteristicId", Guid.Empty);
                container.SetVariable<Guid>("SelectedInspectionCharacteristicId", Guid.Empty);
                container.AddCommand("Trans_SplitInspectionCharacteristic", new SplitInspectionCharacteristicCommand());
                container.AddCommand("Trans_AssignToInspectionCharacteristic", new AssignToInspectionCharacteristicCommand());
                container.AddCommand("Trans_ApplyInspectionPlanGenerationToQuery", new ApplyInspectionPlanGenerationToQueryCommand());
                container.AddCommand("Trans_AddQuery", new AddQueryCommand(true));
                container.AddCommand("Trans_ClearGenerateInspectionCharacteristicAction", new ClearGenerateInspectionCharacteristicActionCommand());
                return ws;
            }

            /// <summary>Adds a characteristic (on the tolerance, if given) with the helper the add command calls.</summary>
            public Guid AddCharacteristic(ICadGdtOccurrence tolerance = null)
            {
                var args = Recipe.GetInspectionPlanningCmdArgs(true);
                var association = tolerance == null ? null : new InspectionPlanningGdtOccurrenceAssociation(tolerance, -1);
                bool outsideViews;
                Guid id = InspectionPlanningHelpers.AddInspectionCharacteristic(Guid.Empty, association, new InspectionPlanningRecordAssociation[0],
                    Product, out outsideViews, new CameraSettings(), args, "Major", false, null);
                Recipe.RegenerateSingleArg(args.ActionId, new ProgressTracker());
                return id;
            }

            public ICadGdtOccurrence GdtOccurrence(string name) =>
                Product.AllNonComponentOccurrences.OfType<ICadGdtOccurrence>().Single(o => o.Gdt.Name == name);

            /// <summary>The balloon drawn for a characteristic: named after its id.</summary>
            public ICadGdtOccurrence BalloonOccurrence(Guid id) => GdtOccurrence(id.ToString());
        }

        /// <summary>The 3D view as these commands read it: a camera that stays where it is.</summary>
        public class FixedCamera : DispatchProxy
        {
            private readonly ICameraSettings camera = new CameraSettings();

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                switch (targetMethod.Name)
                {
                    case "get_CameraSettings":
                        return camera;
                    case "add_PropertyChanged":
                    case "remove_PropertyChanged":
                        return null;
                    default:
                        throw new NotSupportedException(targetMethod.Name);
                }
            }
        }
    }
}
