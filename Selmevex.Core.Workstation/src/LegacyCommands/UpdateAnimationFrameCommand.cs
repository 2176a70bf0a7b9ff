/*
 * Command that overwrites the contained view of the selected animation frame with the current 3D
 * view state. Its collaborators arrive through parameter setters, and render-control events
 * (camera, placement, color, visibility, views, annotations) call UpdateCanExecute, which enables
 * the command only when the frame differs from what is on screen. OnPreExecute refuses capture of
 * entities under collapsed assemblies. OnExecute writes the view, bumps the animation's update
 * counter, regenerates the animation section of the script and clears every change marker, leaving
 * the command disabled until the next change.
 */
using System;
using System.ComponentModel;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Animation;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class UpdateAnimationFrameCommand : CoreCommand
    {
        /// <summary>
        /// Shared by the capture check in OnPreExecute, the comparison in UpdateCanExecute and the
        /// write in OnExecute.
        /// </summary>
        readonly ViewFactory viewFactory = new ViewFactory();

        private ITreeObjectProvider treeObjectProvider;
        private ICoreRenderer renderControl;
        private ViewSelection viewSelection;
        private ICadScriptDocument recipe;
        private IAnimationEngine engine;
        /// <summary>
        /// True after a camera change made outside a view switch; cleared by a view switch and by
        /// execution. It only matters for frames that use their own camera.
        /// </summary>
        private bool latestCameraChanged;
        private IBasicSelection coreSelection;

        private bool isProjectSaved;

        public override string CommandName => "UpdateAnimationFrame";

        public UpdateAnimationFrameCommand() : base("Update", "Updates a frame to match the current 3D view settings.")
        {
        }

        [CoreCommandParameter("TreeObjectProvider", "TreeObjectProvider")]
        public ITreeObjectProvider TreeObjectProviderParameter { set => treeObjectProvider = value; }
        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection { set => coreSelection = value; }

        /// <summary>
        /// Unlike the other parameters, storing this does not re-evaluate CanExecute; OnExecute
        /// sets it to false.
        /// </summary>
        [CoreCommandParameter("IsProjectSaved", "IsProjectSaved")]
        public bool IsProjectSavedParameter
        {
            get => isProjectSaved;
            set
            {
                isProjectSaved = value;
            }
        }


        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument RecipeParameter
        {
            set
            {
                // Reassigning the same document returns early and skips re-evaluation.
                if (recipe == value)
                {
                    return;
                }

                recipe = value;

                UpdateCanExecute();
            }
        }

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControlParameter
        {
            set
            {
                if (value == renderControl)
                {
                    return;
                }
                // Every handler attached below is detached here, so a replaced control no longer
                // drives this command or holds a reference to it through its events.
                if (renderControl != null)
                {
                    renderControl.PropertyChanged -= RenderControlOnPropertyChanged;

                    renderControl.EntityVisibilityChanged -= RenderControlOnEntityVisibilityChanged;
                    renderControl.PlacementDirty -= RenderControlOnPlacementDirty;
                    renderControl.ViewChanged -= RenderControlOnViewChanged;
                    renderControl.AddedAnnotation -= RenderControlOnAddedAnnotation;
                    renderControl.AddedOverlayTextBox -= this.RenderControlOnAddedOverlayTextBox;
                    renderControl.ViewColorDirty -= RenderControlOnViewColorDirty;
                }
                renderControl = value;
                if (renderControl != null)
                {
                    renderControl.PropertyChanged += RenderControlOnPropertyChanged;
                    renderControl.EntityVisibilityChanged += RenderControlOnEntityVisibilityChanged;
                    renderControl.PlacementDirty += RenderControlOnPlacementDirty;
                    renderControl.ViewChanged += RenderControlOnViewChanged;
                    renderControl.AddedAnnotation += RenderControlOnAddedAnnotation;
                    renderControl.AddedOverlayTextBox += this.RenderControlOnAddedOverlayTextBox;
                    renderControl.ViewColorDirty += RenderControlOnViewColorDirty;
                }

                UpdateCanExecute();
            }
        }

        /// <summary>
        /// Adding an annotation or an overlay text box re-evaluates whether the frame differs from
        /// the current view.
        /// </summary>
        private void RenderControlOnAddedAnnotation(object sender, EventArgs e)
        {
          UpdateCanExecute();
        }

        private void RenderControlOnAddedOverlayTextBox(object sender, EventArgs eventArgs)
        {
          UpdateCanExecute();
        }

        [CoreCommandParameter("AnimationEngine", "AnimationEngine")]
        public IAnimationEngine AnimationEngineParameter
        {
            set
            {
                if (engine == value)
                {
                    return;
                }

                engine = value;

                UpdateCanExecute();
            }
        }

        private void RenderControlOnViewChanged(object sender, EventArgs e)
        {
            // A view switch clears the camera flag, so only camera changes made after it count;
            // while the latest selection is an animation, the command is disabled without the full
            // check.
            latestCameraChanged = false;
            if (viewSelection.LatestSelectionType == ViewSelection.SelectionType.Animation)
            {
                CanExecute = false;
                return;
            }

            UpdateCanExecute();
        }

        [CoreCommandParameter("ViewSelection", "ViewSelection")]
        public ViewSelection ViewSelectionParameter
        {
            set
            {
                if (viewSelection == value)
                {
                    return;
                }

                viewSelection = value;

                UpdateCanExecute();
            }
        }

        /// <summary>
        /// Read from the toolkit factory on each access and null when there is no CAD document;
        /// both are virtual so a subclass can override them.
        /// </summary>
        protected virtual ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        protected virtual ICadDocument CadDocument => CoreToolkitFactory.Instance.GetCadDocument();


        private void RenderControlOnPlacementDirty(object sender, EventArgs e)
        {
            // Placement and color changes raised while the control is switching views are ignored.
            if (!renderControl.ChangingView)
            {
                UpdateCanExecute();
            }
        }

        private void RenderControlOnViewColorDirty(object sender, EventArgs e)
        {
            if (!renderControl.ChangingView)
            {
                UpdateCanExecute();
            }
        }

        private void RenderControlOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (renderControl.ChangingView)
            {
                return;
            }

            // Only the camera property sets the flag; other property changes are ignored here.
            if (e.PropertyName == "CameraSettings")
            {
                latestCameraChanged = true;
                UpdateCanExecute();
            }
        }

        private void RenderControlOnEntityVisibilityChanged(object sender, EntityVisibilityChangedEventArgs e)
        {
            // Here the view-switch flag comes from the event arguments rather than the render
            // control.
            if (!e.ChangingView)
            {
                UpdateCanExecute();
            }
        }

        private IAnimationFrame GetSelectedFrame()
        {
          // Looks up the frame by sequence id and contained view id; UpdateCanExecute treats a
          // null result as disabled.
          return recipe.GetAnimationFrameById(viewSelection.AnimationSequenceId, viewSelection.AnimationFrameContainedViewId);
        }

        /// <summary>
        /// Checks run in order and the first match decides. Missing collaborators, a playing
        /// animation or no selected frame disable the command. A view selection, dirty placement,
        /// dirty color, or a camera change on a frame that uses its camera enables it. Otherwise a
        /// fresh view built from the screen is compared with the frame's view.
        /// </summary>
        private void UpdateCanExecute()
        {
            if (recipe == null || renderControl == null || CadProduct == null || engine == null)
            {
                CanExecute = false;
                return;
            }

            if (engine.IsPlaying)
            {
                CanExecute = false;
                return;
            }

            if (viewSelection.AnimationSequenceId == Selmevex.Core.Framework.Documents.AnimationSequenceId.InvalidId || viewSelection.AnimationFrameContainedViewId == ViewId.InvalidId)
            {
                CanExecute = false;
                return;
            }
            else if (viewSelection.LatestSelectionType == ViewSelection.SelectionType.View)
            {
              CanExecute = true;
              return;
            }

            var activeFrame = GetSelectedFrame();

            if (activeFrame == null)
            {
                CanExecute = false;
                return;
            }

            if (renderControl.IsPlacementDirty)
            {
                CanExecute = true;
                return;
            }

            if (renderControl.IsViewColorDirty)
            {
                CanExecute = true;
                return;
            }

            // A camera change only counts when the frame stores its own camera.
            if (activeFrame.UseThisCamera && latestCameraChanged)
            {
                CanExecute = true;
                return;
            }

            try
            {
                // Builds a throwaway view from the current screen state on each evaluation; camera
                // and placement are left out of the comparison because the checks above already
                // cover them.
                var alternativeView = viewFactory.CreateNewView(activeFrame.ContainedViewName, CadDocument, renderControl, treeObjectProvider, false, coreSelection, false, false, false, false, recipe);
                CanExecute = !alternativeView.EqualsIgnoreCameraAndPlacement(activeFrame.ContainedView, CadProduct);
            }
            catch (CannotTargetEntitiesUnderCollapsedAssemblyException)
            {
                CanExecute = false;
            }
        }

        /// <summary>
        /// No script arguments or output; the update is done in OnExecute.
        /// </summary>
        public override ICommandOutputArgs ExecuteCommand(IScriptDocument r, System.Collections.Generic.IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
          return null;
        }

        public override ICommandArgs CreateCommandArgs()
        {
          return null;
        }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
          // A collapsed-assembly error shows a message and returns false; any other result returns
          // true.
          var result = viewFactory.CheckIfCurrentViewCanBeCaptured(renderControl, treeObjectProvider, CadDocument, recipe);

          if (result == ViewFactory.Error.CannotTargetEntitiesUnderCollapsedAssembly)
          {
            userInputService.ShowErrorMessage("Entities under collapsed assemblies cannot be used in views or animations. If you un-collapse the assembly, you will be able to target those entities individually.",
                "Cannot use entities under collapsed assemblies");
            return false;
          }

          return true;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            var activeFrame = GetSelectedFrame();

            // Overwrites the frame's contained view from the render control, tree and selection,
            // passing the frame's UseThisCamera flag through.
            viewFactory.AddViewInformation(activeFrame.ContainedView, renderControl, treeObjectProvider, CadDocument, activeFrame.UseThisCamera, true, coreSelection, true, false, false, true, recipe);

            // The animation's update counter is bumped before its section of the script is
            // regenerated.
            recipe.GetAnimationById(viewSelection.AnimationSequenceId).IncrementUpdateCounter();
            recipe.RegenerateScript(ECadCommandType.CAD_COMMAND_ANIMATION, ECadCommandType.CAD_COMMAND_ANIMATION, progressTracker.CreateSubtracker());
            // Clears every marker UpdateCanExecute tests, so the command stays disabled until the
            // next change, and records the project as unsaved.
            latestCameraChanged = false;
            viewSelection.IsAnimationFrameDirty = false;
            renderControl.ResetPlacementDirtyFlag();
            renderControl.ResetViewColorDirtyFlag();
            CanExecute = false;
            IsProjectSavedParameter = false;
        }
    }
}
