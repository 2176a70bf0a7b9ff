using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Animation;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Workstation;
using Selmevex.Core.Workstation.Controllers;
using Selmevex.Core.Workstation.LegacyCommands;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// The views, animation and process planning jobs on the pump project, through the commands
    /// registered under the names the views and process planning controllers give them. The 3D view
    /// (a WPF RenderView) is played by a headless view of the same contract that keeps a camera and
    /// what was moved; the tree follows what it shows. The controllers themselves load WPF types
    /// (the numeric camera editor window, the plan's colour), so what they do is done here as they do it.
    /// </summary>
    public class ViewsAnimationCommandsTests
    {
        [Fact]
        public void MakeAViewTheDefaultAndCaptureTheSceneIntoIt()
        {
            var pump = Pump.Open();
            var container = pump.Container;
            var overview = pump.Recipe.Views.Single();
            // A second view, added as the views list adds one.
            var added = new ViewFactory().CreateNewViewAndAddToRecipe(pump.Product.GenerateNextViewName(), pump.Recipe, pump.App.CadDocument,
                pump.Renderer.View, pump.Tree, new ProgressTracker(), pump.Selection);
            var toggle = (CoreCommand)container.GetCommandInstance("Trans_ToggleViewAsDefault");

            // The views list sets the view under its context menu as ContextView.
            container.SetVariable("ContextView", overview.ViewId);
            Assert.True(container.ExecuteCommand("Trans_ToggleViewAsDefault"));
            Assert.True(pump.Product.GetViewById(overview.ViewId).IsDefault);

            // At most one view is the default; toggling the default again leaves none.
            container.SetVariable("ContextView", added.ViewId);
            Assert.Equal("Set as Default", toggle.DisplayText);
            Assert.True(container.ExecuteCommand("Trans_ToggleViewAsDefault"));
            Assert.Equal(new[] { false, true }, pump.Product.UserDefinedViews.Select(v => v.IsDefault));
            container.SetVariable("ContextView", added.ViewId);
            Assert.Equal("Clear Default", toggle.DisplayText);
            Assert.True(container.ExecuteCommand("Trans_ToggleViewAsDefault"));
            Assert.DoesNotContain(pump.Product.UserDefinedViews, v => v.IsDefault);

            // The view is picked and the camera turned: the views list marks it changed, and
            // capturing stores the camera and what is shown into the view.
            pump.ViewSelection.ViewId = overview.ViewId;
            var update = container.GetCommandInstance("Trans_UpdateView");
            Assert.False(update.CanExecute);
            pump.Renderer.Camera.FieldOfView = 30f;
            pump.ViewSelection.IsViewDirty = true;
            Assert.True(container.ExecuteCommand("Trans_UpdateView"));
            var captured = pump.Product.GetViewById(overview.ViewId);
            Assert.Equal(30f, captured.FieldOfView);
            Assert.True(captured.EntitiesToShowCount > 0);
            Assert.False(pump.ViewSelection.IsViewDirty);
        }

        [Fact]
        public void CapturingAViewStoresTheRenderModeShown()
        {
            var pump = Pump.Open();
            var overview = pump.Recipe.Views.Single();
            pump.ViewSelection.ViewId = overview.ViewId;
            pump.Renderer.RenderMode = RenderMode.WireFrameAndShaded;
            pump.ViewSelection.IsViewDirty = true;

            Assert.True(pump.Container.ExecuteCommand("Trans_UpdateView"));
            Assert.Equal(RenderMode.WireFrameAndShaded, pump.Product.GetViewById(overview.ViewId).RenderMode);
        }

        [Fact]
        public void CaptureAndDuplicateFramesThenSelectWhatTheyMoveHideAndShow()
        {
            var pump = Pump.Open();
            var container = pump.Container;
            var sequence = pump.Recipe.Animations.Single();
            var first = sequence.Frames[0].ContainedView.ViewId;
            var update = container.GetCommandInstance("Trans_UpdateAnimationFrame");

            // The first frame is captured with the inlet hidden.
            pump.ShowFrame(sequence, first);
            pump.SetVisible("Inlet", false);
            Assert.True(container.ExecuteCommand("Trans_UpdateAnimationFrame"));

            container.SetVariable("ContextAnimationFrame", first);
            Assert.True(container.ExecuteCommand("Trans_InsertDuplicateAnimationFrame"));
            Assert.Equal(new[] { "Step 1", "Step 1 Copy" }, sequence.Frames.Where(f => f != null).Select(f => f.ContainedViewName));
            var copy = sequence.Frames[1].ContainedView.ViewId;

            // A frame just shown has nothing to update; a camera turn does not count for a frame
            // that takes the camera of the one before.
            pump.ShowFrame(sequence, copy);
            Assert.False(update.CanExecute);
            pump.Renderer.Camera.FieldOfView = 20f;
            pump.Renderer.Raise("PropertyChanged", new PropertyChangedEventArgs("CameraSettings"));
            Assert.False(update.CanExecute);

            // The copy is captured with the plate moved and the inlet shown again.
            pump.Renderer.Move(pump.Occurrence("Plate").Id, 0.0, 0.1, 0.0);
            pump.SetVisible("Inlet", true);
            Assert.True(container.ExecuteCommand("Trans_UpdateAnimationFrame"));
            Assert.Equal(3, pump.Product.GetAnimationFrameCount(sequence.Id));

            container.SetVariable("ContextAnimationFrame", first);
            Assert.Equal(new[] { pump.Occurrence("Plate").Id }, pump.Select("Trans_SelectAnimationFrameMovers"));
            Assert.Equal(new[] { pump.Occurrence("Inlet").Id }, pump.Select("Trans_SelectAnimationFrameHiders"));
            container.SetVariable("ContextAnimationFrame", copy);
            Assert.Equal(new[] { pump.Occurrence("Inlet").Id }, pump.Select("Trans_SelectAnimationFrameShowers"));
            Assert.Empty(pump.Select("Trans_SelectAnimationFrameMovers"));

            // The copy takes the first frame's camera, which the view goes back to.
            Assert.True(container.ExecuteCommand("Trans_GoToAnimationFrameCamera"));
            Assert.Equal(45f, pump.Renderer.Camera.FieldOfView);
        }

        [Fact]
        public void HideAndShowTheSelectionInOneSequenceAndInAllSequences()
        {
            var pump = Pump.Open();
            var container = pump.Container;
            var assembly = pump.Recipe.Animations.Single();
            var first = assembly.Frames[0].ContainedView.ViewId;
            // The first frame is captured with everything shown.
            pump.ShowFrame(assembly, first);
            pump.SetVisible("Inlet", true);
            Assert.True(container.ExecuteCommand("Trans_UpdateAnimationFrame"));
            var mounting = pump.AddSequenceForStep("Mount plate");
            var mountingFrame = mounting.Frames[0].ContainedView.ViewId;
            var inlet = pump.Occurrence("Inlet");
            Func<ViewId, bool> hidden = frame => pump.Product.GetAnimationFrameById(frame).HiddenEntities.ContainsKey(inlet);
            pump.Selection.Add(new SelectedItem(inlet.TypeOfEntity, inlet.Id));

            // The process planning tab sets the frame under its context menu.
            container.SetVariable("ContextAnimationFrame", first);
            Assert.True(container.ExecuteCommand("Trans_MakeHiddenInAnimationSequence"));
            Assert.True(hidden(first));
            Assert.False(hidden(mountingFrame));

            Assert.True(container.ExecuteCommand("Trans_MakeHiddenInAllAnimationSequences"));
            Assert.True(hidden(mountingFrame));

            container.SetVariable("ContextAnimationFrame", mountingFrame);
            Assert.True(container.ExecuteCommand("MakeVisibleInAnimationSequence"));
            Assert.False(hidden(mountingFrame));
            Assert.True(hidden(first));

            Assert.True(container.ExecuteCommand("Trans_MakeVisibleInAllAnimationSequences"));
            Assert.False(hidden(first));
        }

        [Fact]
        public void ASequenceAddedForAProcessStepPlaysWithTheStepsWorkInstruction()
        {
            var pump = Pump.Open();
            var sequence = pump.AddSequenceForStep("Mount plate");

            var evaluated = pump.Product.GetAnimation(sequence.Id);
            Assert.Equal("Mount plate Sequence 1", evaluated.Name);
            Assert.Equal(1, evaluated.FrameCount);
            Assert.Equal("Bolt the plate on", LinkingText.From(((EvaluatedAnimationSequence)evaluated).WorkInstructionRow["Description"]).ToString());
        }

        [Fact]
        public void EntitiesUnderACollapsedAssemblyAreRefused()
        {
            var pump = Pump.Open();
            var container = pump.Container;
            var errors = new TestUserInputService { RecordErrors = true };
            container.SetVariable<IUserInputService>(CoreScriptDocument.UserInputServiceVariable, errors);

            // The bolt lies in the collapsed frame assembly: capturing a view or a frame with the
            // bolt hidden on its own is refused, and the view and frame stay as they were.
            var overview = pump.Recipe.Views.Single();
            pump.ViewSelection.ViewId = overview.ViewId;
            pump.ViewSelection.IsViewDirty = true;
            pump.SetVisible("Bolt", false);
            Assert.False(container.ExecuteCommand("Trans_UpdateView"));
            Assert.StartsWith("Entities under collapsed assemblies cannot be used", errors.Errors.Last());
            Assert.True(pump.ViewSelection.IsViewDirty);
            Assert.Equal(0, pump.Product.GetViewById(overview.ViewId).EntitiesToShowCount);

            var sequence = pump.Recipe.Animations.Single();
            pump.ShowFrame(sequence, sequence.Frames[0].ContainedView.ViewId);
            pump.SetVisible("Bolt", false);
            Assert.False(container.GetCommandInstance("Trans_UpdateAnimationFrame").CanExecute);
            Assert.False(container.ExecuteCommand("Trans_UpdateAnimationFrame"));
            Assert.Single(errors.Errors);
            Assert.Equal(0, sequence.Frames[0].ContainedView.EntitiesToShowCount);
        }

        /// <summary>
        /// The pump project opened through the container as MainWindow opens it, with the commands
        /// and variables MainWindow and the views and process planning controllers set.
        /// </summary>
        internal sealed class Pump
        {
            public AppController App { get; private set; }

            public IScriptDocument Container => App.CommandContainer;

            public ICadScriptDocument Recipe { get; private set; }

            public ICadProduct Product { get; private set; }

            public BasicSelection Selection { get; } = new BasicSelection();

            public ViewSelection ViewSelection { get; } = new ViewSelection();

            public TreeObjectProvider Tree { get; private set; }

            public HeadlessRenderer Renderer { get; private set; }

            private readonly HashSet<string> hidden = new HashSet<string>();

            public static Pump Open()
            {
                // As at the program's start, no document is open while the commands are registered.
                CoreToolkitFactory.Instance.SetCadDocument(null);
                var pump = new Pump { App = new AppController(false) };
                var container = pump.Container;
                var renderer = DispatchProxy.Create<ICoreRenderer, HeadlessRenderer>();
                pump.Renderer = (HeadlessRenderer)(object)renderer;
                container.SetVariable<IAnimationEngine>("AnimationEngine", new AnimationEngine(new RenderTarget(), new UiTimer(8)));
                container.SetVariable<ICoreRenderer>("RenderView", renderer);

                container.AddCommand("Trans_ToggleViewAsDefault", new ToggleViewAsDefaultCommand());
                container.AddCommand("Trans_UpdateView", new UpdateViewCommand());
                container.AddCommand("Trans_UpdateAnimationFrame", new UpdateAnimationFrameCommand());
                container.AddCommand("Trans_InsertDuplicateAnimationFrame", new InsertDuplicateAnimationFrameCommand());
                container.AddCommand("Trans_GoToAnimationFrameCamera", new GoToAnimationFrameCameraCommand());
                container.AddCommand("Trans_SelectAnimationFrameMovers", new SelectAnimationFrameMoversCommand());
                container.AddCommand("Trans_SelectAnimationFrameShowers", new SelectAnimationFrameShowersCommand());
                container.AddCommand("Trans_SelectAnimationFrameHiders", new SelectAnimationFrameHidersCommand());
                container.AddCommand("MakeVisibleInAnimationSequence", new MakeVisibleInAnimationSequence());
                container.AddCommand("Trans_MakeHiddenInAnimationSequence", new MakeHiddenInAnimationSequence());
                container.AddCommand("Trans_MakeVisibleInAllAnimationSequences", new MakeVisibleInAllAnimationSequences());
                container.AddCommand("Trans_MakeHiddenInAllAnimationSequences", new MakeHiddenInAllAnimationSequences());
                container.SetVariable("ContextView", ViewId.InvalidId);
                container.SetVariable("ContextAnimationFrame", ViewId.InvalidId);

                pump.Recipe = PumpProject.Open(container, new TestUserInputService(), pump.Selection, pump.ViewSelection).Recipe;
                pump.Product = pump.App.CadProduct;
                pump.Tree = new TreeObjectProvider(pump.Product);
                container.SetVariable("TreeObjectProvider", pump.Tree);
                // The main window builds its tree again after each command, with what the 3D view hides.
                container.CommandExecuted += (sender, e) =>
                {
                    pump.Tree.Rebuild();
                    foreach (var name in pump.hidden)
                    {
                        ((TreeObject)pump.Tree.GetTreeObject(pump.Occurrence(name).Id)).Visibility = EHideFlag.Hidden;
                    }
                };
                return pump;
            }

            public ICadOccurrence Occurrence(string name) => Product.Occurrences.Single(o => o.Name == name);

            /// <summary>Shows or hides an occurrence in the 3D view, which the tree follows.</summary>
            public void SetVisible(string name, bool visible)
            {
                var flag = visible ? EHideFlag.Visible : EHideFlag.Hidden;
                var id = Occurrence(name).Id;
                if (visible)
                {
                    hidden.Remove(name);
                }
                else
                {
                    hidden.Add(name);
                }

                ((TreeObject)Tree.GetTreeObject(id)).Visibility = flag;
                Renderer.Raise("EntityVisibilityChanged", new EntityVisibilityChangedEventArgs(new Dictionary<int, EHideFlag> { { id, flag } }, false));
            }

            /// <summary>Picks a frame in the process planning tab: the 3D view shows it.</summary>
            public void ShowFrame(IAnimationSequence sequence, ViewId frame)
            {
                ViewSelection.SetSelectedAnimationFrame(sequence.Id, frame);
                Renderer.Raise("ViewChanged", EventArgs.Empty);
            }

            /// <summary>Runs a selecting command and gives the ids it selected.</summary>
            public int[] Select(string command)
            {
                Assert.True(Container.ExecuteCommand(command));
                return Selection.Select(item => item.EntityId).ToArray();
            }

            /// <summary>
            /// Adds a sequence for a step of the plan and a frame of the scene to it, as the
            /// process planning tab's add buttons do (AddAnimationSequence, AddAnimationFrame and
            /// the sequence update that follows).
            /// </summary>
            public IAnimationSequence AddSequenceForStep(string step)
            {
                // The plan's source is the steps typed in the tab ("Create Process Steps Here").
                Recipe.SetProcessPlanTableId(ProcessPlanningInfo.UserDefinedProcessPlanId, true);
                var table = Recipe.ProcessPlanningUserDefinedTable;
                var sequence = new AnimationSequence(AnimationSequenceId.NewId(), step + " Sequence 1",
                    new ObservableCollection<IAnimationFrame> { null }, new KeyCellBinding(table.Columns[0].ColumnName, new LinkingText(step)));
                Recipe.AddAnimationSequence(sequence, Product);
                var frame = new AnimationFrame(new ViewFactory().CreateNewView(Recipe.GenerateNextAnimationFrameName(), App.CadDocument,
                    Renderer.View, Tree, true, Selection, true, false, false, true, Recipe)) { UseThisCamera = true };
                sequence.Frames.Insert(sequence.Frames.Count - 1, frame);
                Recipe.UpdateAnimationSequence(sequence, App.CadDocument);
                return sequence;
            }
        }

        /// <summary>
        /// The 3D view as the commands read it: its camera, the placements of what was moved in it,
        /// no cross-section; it raises its events when told. What else it is asked is answered with
        /// nothing.
        /// </summary>
        public class HeadlessRenderer : DispatchProxy
        {
            private readonly Dictionary<int, Matrix4x4> placements = new Dictionary<int, Matrix4x4>();
            private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
            private bool isPlacementDirty;

            public CameraSettings Camera { get; } = new CameraSettings();

            public RenderMode RenderMode { get; set; }

            public ICoreRenderer View => (ICoreRenderer)(object)this;

            /// <summary>Moves an occurrence as the placement widget does, and reports it.</summary>
            public void Move(int occurrenceId, double x, double y, double z)
            {
                placements[occurrenceId] = new Matrix4x4 { M41 = x, M42 = y, M43 = z };
                isPlacementDirty = true;
                Raise("PlacementDirty", EventArgs.Empty);
            }

            public void Raise(string eventName, EventArgs e)
            {
                if (handlers.TryGetValue(eventName, out var handler) && handler != null)
                {
                    handler.DynamicInvoke(this, e);
                }
            }

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                var name = targetMethod.Name;
                if (name.StartsWith("add_") || name.StartsWith("remove_"))
                {
                    var eventName = name.Substring(name.IndexOf('_') + 1);
                    handlers.TryGetValue(eventName, out var handler);
                    handlers[eventName] = name.StartsWith("add_") ? Delegate.Combine(handler, (Delegate)args[0]) : Delegate.Remove(handler, (Delegate)args[0]);
                    return null;
                }

                switch (name)
                {
                    case "get_CameraSettings":
                        var snapshot = new CameraSettings();
                        snapshot.CopySettingsFrom(Camera);
                        return snapshot;
                    case "set_CameraSettings":
                        Camera.CopySettingsFrom((ICameraSettings)args[0]);
                        return null;
                    case "get_RenderMode":
                        return RenderMode;
                    case "get_IsPlacementDirty":
                        return isPlacementDirty;
                    case "ResetPlacementDirtyFlag":
                        isPlacementDirty = false;
                        return null;
                    case "GetPlacements":
                        return ((List<int>)args[0]).Select(id => placements.TryGetValue(id, out var m) ? new Matrix4x4(m) : new Matrix4x4()).ToList();
                    case "GetCoordinateSystems":
                    case "GetAndResetAnimationPlacements":
                    case "GetAndResetAnimationCoordinateSystems":
                        return ((List<int>)args[0]).Select(id => new Matrix4x4()).ToList();
                }

                var type = targetMethod.ReturnType;
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
        }

        /// <summary>What the engine plays on; the engine is never started here.</summary>
        private sealed class RenderTarget : IAnimationTarget
        {
            public void StartAnimation(IEvaluatedAnimationSequence sequence) { }

            public void UpdateAnimation(IEvaluatedAnimationFrame currentFrame, double timeIntoStep, IEvaluatedAnimationFrame nextFrame, bool isNewStep) { }

            public void StopAnimation(bool complete) { }
        }
    }
}
