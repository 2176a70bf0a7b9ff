/*
 * Connects a CAD renderer view to the main window view model, the shared selection and the CAD
 * script document. View model commands go to the renderer, and renderer events go back into the
 * model. When the view selection names a view or an animation frame, Update resolves it and
 * SetupRenderViewControl applies that view's visibility, placements, color overrides, flashing,
 * clipping planes and camera while redraw is suspended. StartAnimation has to run before
 * UpdateAnimation, which interpolates placement, color and camera between frames and remembers the
 * last frame it applied. Annotations, overlay text boxes and arrow charms are created as command
 * arguments in the script document, and selection changes drive renderer highlighting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Globalization;
using System.Diagnostics;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Component.UI;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Component.UI.Implementation.CommonControls.Render;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Component.UI.Interfaces;
using Selmevex.Core.Component.UI.Implementation;
using Selmevex.Core.Framework.Documents.Animation;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Workstation.Interfaces;
using RenderMode = Selmevex.Core.Framework.Utility.RenderMode;
using EEntityType = Selmevex.Core.Framework.Utility.EntityType;

namespace Selmevex.Core.Workstation.Controllers
{
    /// <summary>
    /// Render business logic used for binding and event listening.
    /// </summary>
    public partial class RenderController : IAnimationTarget, ICameraSettingsFactory
    {
        /// <summary>
        /// Backing field of MvcView. Assigning through MvcView instead of writing this field keeps
        /// the annotation, overlay, charm and style editor event subscriptions on the current
        /// renderer.
        /// </summary>
        private ICoreRenderer renderer;
        private readonly ICadBaseController appCtrl;
        private readonly ITreeObjectProvider treeObjectProvider;
        private readonly IBasicSelection selection;
        /// <summary>
        /// Editor windows are created lazily and reused across show and hide events. A window that
        /// is no longer loaded is replaced by a new one.
        /// </summary>
        private RichTextStyleEditor richTextStyleEditor;
        private TextBoxStyleEditor textBoxStyleEditor;
        /// <summary>
        /// StartAnnotation sets this to the first GDT occurrence produced for a new annotation, and
        /// HandleHighlightSelectionEvent adds it to the selection.
        /// </summary>
        private ICadGdtOccurrence selectedAnnotation3D;
        /// <summary>
        /// The last animation frame whose visibility, flashing and clipping were applied. On each
        /// new step UpdateAnimation reads this frame's flashing set to switch that flashing off, so
        /// StartAnimation has to set it first.
        /// </summary>
        private IEvaluatedAnimationFrame currentlyPlayingFrame;
        /// <summary>
        /// True only while SetSingleSelection pushes a placement into the renderer. During that
        /// time, a placement-widget event does not notify the view model again.
        /// </summary>
        private bool dont_set_placement_vars;

        public MainWindowViewModel ViewModel { get; private set; }

        /// <summary>
        ///     Initialize the render controller with the provided renderer view and <see cref="ICadBaseController"/>.<para>
        ///     Registers for relevant renderer, view selection and selection notifications</para>
        /// </summary>
        /// <param name="appController"><see cref="ICadBaseController"/> to register for events with</param>
        public RenderController(ICoreRenderer view, ICadBaseController appController, MainWindowViewModel viewModel, ITreeObjectProvider treeObjectProvider, IBasicSelection selection)
        {
            // MvcView is assigned first because its setter subscribes to the renderer's
            // annotation, overlay, charm and editor events, and every command created below
            // captures this.MvcView.
            MvcView = view;
            MvcView.CameraSettingsFactory = this;
            // The renderer calls back into HighlightSelection, so it uses the same entity-type
            // filtering as selection changes.
            MvcView.HighlightSelection = HighlightSelection;

            // These subscriptions are attached once, to the view passed in here. Unlike those made
            // in the MvcView setter, they stay on this view if MvcView is later replaced.
            MvcView.PropertyChanged += View_PropertyChanged;
            MvcView.PlacementDirty += this.HandlePlacementDirty;
            MvcView.PlacementWidgetMoved += this.HandlePlacementWidgetMoved;
            MvcView.RichTextStyleFontChanged += this.HandleRichTextStyleFontChanged;
            MvcView.RichTextStyleFontSizeChanged += this.HandleRichTextStyleFontSizeChanged;
            MvcView.RichTextStyleColorChanged += this.HandleRichTextStyleColorChanged;
            MvcView.RichTextStyleBoldChanged += this.HandleRichTextStyleBoldChanged;
            MvcView.RichTextStyleItalicChanged += this.HandleRichTextStyleItalicChanged;
            MvcView.RichTextStyleAlignmentChanged += this.HandleRichTextStyleAlignmentChanged;
            MvcView.TextBoxStyleBoxTypeChanged += this.HandleTextBoxStyleBoxTypeChanged;
            MvcView.TextBoxStyleLeaderLineTypeChanged += this.HandleTextBoxStyleLeaderLineTypeChanged;
            MvcView.TextBoxStyleBorderWidthChanged += this.HandleTextBoxStyleBorderWidthChanged;
            MvcView.TextBoxStyleBorderColorChanged += this.HandleTextBoxStyleBorderColorChanged;
            MvcView.TextBoxStyleBackgroundColorChanged += this.HandleTextBoxStyleBackgroundColorChanged;

            appCtrl = appController;
            this.ViewModel = viewModel;
            this.treeObjectProvider = treeObjectProvider;
            this.selection = selection;

            // ViewSelection is stored in the application's command container. Its ViewId and
            // AnimationFrameContainedViewId changes trigger Update through
            // ViewSelection_PropertyChanged.
            var viewselection = appController.GetVariableFromCommandContainer<ViewSelection>("ViewSelection");
            viewselection.PropertyChanged += this.ViewSelection_PropertyChanged;

            selection.SelectionChanged += this.Selection_SelectionChanged;

            // Each cross-section button toggles one clipping plane. Indices 0 to 5 stand for X+,
            // X-, Y+, Y-, Z+ and Z-, matching how View_PropertyChanged maps the planes back onto
            // the buttons.
            this.ViewModel.ToggleCrossSectionToolsCommand = new DumbCommand(this.HandleToggleCrossSectionToolsCommand);
            this.ViewModel.XPosCrossSectionCommand = new DumbCommand(this.HandleXPosCrossSectionCommand);
            this.ViewModel.XNegCrossSectionCommand = new DumbCommand(this.HandleXNegCrossSectionCommand);
            this.ViewModel.YPosCrossSectionCommand = new DumbCommand(this.HandleYPosCrossSectionCommand);
            this.ViewModel.YNegCrossSectionCommand = new DumbCommand(this.HandleYNegCrossSectionCommand);
            this.ViewModel.ZPosCrossSectionCommand = new DumbCommand(this.HandleZPosCrossSectionCommand);
            this.ViewModel.ZNegCrossSectionCommand = new DumbCommand(this.HandleZNegCrossSectionCommand);
            this.ViewModel.BoxCrossSectionMarginCommand = new DumbCommand(this.HandleBoxCrossSectionMarginCommand);

            this.ViewModel.RenderTransparentCommand = new Commands.ToggleTransparencyCommand(this.MvcView);
            this.ViewModel.RenderWireframeCommand = new Commands.ToggleWireframeCommand(this.MvcView);
            // The Solid command is built with default render settings, while the Illustration
            // command sets Transparent to false explicitly.
            this.ViewModel.RenderModeSolidCommand = new Commands.RenderModeCommand(this.MvcView, RenderMode.Solid, default(RenderSettings), false, false);
            this.ViewModel.RenderModeIllustrationCommand = new Commands.RenderModeCommand(this.MvcView, RenderMode.Illustration, new RenderSettings { Transparent = false }, false, true);

            this.ViewModel.ColorToolSelectedColorCommand = new DumbCommand(this.HandleColorToolSelectedColorCommand);
            this.ViewModel.OpacityToolSelectedOpacityCommand = new DumbCommand(this.HandleOpacityToolSelectedOpacityCommand);

            this.ViewModel.PanCameraModeCommand = new Commands.CameraModeCommand(this.MvcView, ERenderManipulatorMode.Pan);
            this.ViewModel.RotateCameraModeCommand = new Commands.CameraModeCommand(this.MvcView, ERenderManipulatorMode.Rotate);
            this.ViewModel.MarqueeCameraModeCommand = new Commands.CameraModeCommand(this.MvcView, ERenderManipulatorMode.Marquee);
            this.ViewModel.ToggleProjectionCommand = new Commands.CameraProjectionCommand(this.MvcView);

            this.ViewModel.AddArrowCharmCommand = new DumbCommand(this.HandleAddArrowCharmCommand);
            this.ViewModel.SetArrowCharmSizeCommand = new DumbCommand(this.HandleSetArrowCharmSizeCommand);

            this.ViewModel.AddOverlayTextBoxCommand = new DumbCommand(this.HandleAddOverlayTextBoxCommand);

            // The view model reads and writes the single-selection transform and the text styles
            // through these delegates, so it never calls the renderer directly.
            this.ViewModel.GetSingleSelection = this.GetSingleSelection;
            this.ViewModel.SetSingleSelection = this.SetSingleSelection;
            this.ViewModel.SetRichTextStyleFont = this.SetRichTextStyleFont;
            this.ViewModel.SetRichTextStyleFontSize = this.SetRichTextStyleFontSize;
            this.ViewModel.SetRichTextStyleColor = this.SetRichTextStyleColor;
            this.ViewModel.SetRichTextStyleBold = this.SetRichTextStyleBold;
            this.ViewModel.SetRichTextStyleItalic = this.SetRichTextStyleItalic;
            this.ViewModel.SetRichTextStyleAlignment = this.SetRichTextStyleAlignment;
            this.ViewModel.SetTextBoxStyleBoxType = this.SetTextBoxStyleBoxType;
            this.ViewModel.SetTextBoxStyleLeaderLineType = this.SetTextBoxStyleLeaderLineType;
            this.ViewModel.SetTextBoxStyleBorderWidth = this.SetTextBoxStyleBorderWidth;
            this.ViewModel.SetTextBoxStyleBorderColor = this.SetTextBoxStyleBorderColor;
            this.ViewModel.SetTextBoxStyleBackgroundColor = this.SetTextBoxStyleBackgroundColor;

            // Scene-cleared and view-color refresh events are wired only when the view is the
            // concrete RenderView type. Other ICoreRenderer implementations get neither handler.
            if (this.MvcView is RenderView legacyRenderView)
            {
                legacyRenderView.Renderer.SceneCleared += this.Renderer_SceneCleared;
                legacyRenderView.RefreshViewOverrideColors += this.HandleRefreshViewOverrideColorsEvent;
            }

        }

        /// <summary>
        /// DisableViewSelectionUpdate clears this flag, and ViewSelection changes then stop calling
        /// Update until EnableViewSelectionUpdate sets it again.
        /// </summary>
        bool updateSelectionFromView = true;
        /// <summary>
        /// When true, the next RenderColorOverrideForView first strips every part's view override
        /// color and opacity. It starts true, is cleared after that sweep, and is set again
        /// whenever a view applies an override.
        /// </summary>
        bool setViewOverrideColorsFromModel = true;

        private void Renderer_SceneCleared(object sender, EventArgs e)
        {
            this.MvcView.EnableCrossSectionTool = false;
        }

        private void HandleToggleCrossSectionToolsCommand()
        {
            // The tool state is flipped and the view is marked dirty. The six plane handlers below
            // follow the same toggle pattern, each on its own fixed plane index.
            this.MvcView.EnableCrossSectionTool = !this.MvcView.EnableCrossSectionTool;
            this.MvcView.SetDirty();
        }
        private void HandleXPosCrossSectionCommand()
        {
            // The current state of plane 0 (X+) is read back from the renderer, so repeated clicks
            // alternate between on and off.
            this.MvcView.SetClippingPlaneEnabled(0, !this.MvcView.ClippingPlaneIsEnabled(0));
            this.MvcView.SetDirty();
        }
        private void HandleXNegCrossSectionCommand()
        {
            this.MvcView.SetClippingPlaneEnabled(1, !this.MvcView.ClippingPlaneIsEnabled(1));
            this.MvcView.SetDirty();
        }
        private void HandleYPosCrossSectionCommand()
        {
            this.MvcView.SetClippingPlaneEnabled(2, !this.MvcView.ClippingPlaneIsEnabled(2));
            this.MvcView.SetDirty();
        }
        private void HandleYNegCrossSectionCommand()
        {
            this.MvcView.SetClippingPlaneEnabled(3, !this.MvcView.ClippingPlaneIsEnabled(3));
            this.MvcView.SetDirty();
        }
        private void HandleZPosCrossSectionCommand()
        {
            this.MvcView.SetClippingPlaneEnabled(4, !this.MvcView.ClippingPlaneIsEnabled(4));
            this.MvcView.SetDirty();
        }
        private void HandleZNegCrossSectionCommand()
        {
            this.MvcView.SetClippingPlaneEnabled(5, !this.MvcView.ClippingPlaneIsEnabled(5));
            this.MvcView.SetDirty();
        }
        private void HandleBoxCrossSectionMarginCommand()
        {
            try
            {
                // Parsing uses the invariant culture, so "2.5" is accepted in every locale, while
                // "2,5" throws and lands in the catch block.
                var v = float.Parse(this.ViewModel.BoxCrossSectionMarginEditValue, CultureInfo.InvariantCulture);
                this.MvcView.SetBoxCrossSectionMargin(v);
                this.MvcView.SetDirty();
            }
            catch
            {
                // Any exception in the try block, including one from the renderer calls, is
                // reported with this same message.
                System.Windows.Forms.MessageBox.Show("Invalid floating point number", "Error");
            }
        }


        private void HandleColorToolSelectedColorCommand()
        {
            // RichSelection resolves the raw selection items against the current product and
            // script document. Only the part occurrences among them are recolored.
            var selection = new RichSelection(this.selection, this.CadProduct, this.CadScriptDocument);
            this.ViewModel.ColorToolPopupIsOpen = false;
            var selectedOccurrences = selection.GetComponentOccurrences().OfType<ICadPartOccurrence>().ToArray();
            foreach (var occ in selectedOccurrences)
            {
                // Only RGB comes from the picker. Alpha is kept from the existing override or, if
                // there is none, from the part's dominant color, so recoloring leaves opacity as
                // it was.
                var oc = occ.ViewOverrideColor ?? occ.ReferencedPart.DominantColor;
                // Picker channels are bytes and are scaled to the range 0 to 1. For example,
                // picking (255, 128, 0) on a part with alpha 0.4 gives (1.0, 0.502, 0.0, 0.4).
                occ.ViewOverrideColor = new Color4f(this.ViewModel.ColorToolSelectedColor.R / 255.0, this.ViewModel.ColorToolSelectedColor.G / 255.0, this.ViewModel.ColorToolSelectedColor.B / 255.0, oc.A);
            }
            var ids = selectedOccurrences.Select(x => x.Id).ToList();
            // The batched color update runs once, on the owner document of the first occurrence,
            // with all collected ids. It is skipped when no part is selected.
            if (selectedOccurrences.Length > 0)
                selectedOccurrences[0].OwnerCadDoc.SetColorForMultipleEntities(ids);
            this.MvcView.FireViewColorDirty();
        }

        private void HandleOpacityToolSelectedOpacityCommand()
        {
            var selection = new RichSelection(this.selection, this.CadProduct, this.CadScriptDocument);
            var selectedOccurrences = selection.GetComponentOccurrences().OfType<ICadPartOccurrence>().ToArray();
            foreach (var occ in selectedOccurrences)
            {
                var oc = occ.ViewOverrideColor ?? occ.ReferencedPart.DominantColor;
                // Only alpha changes here. The slider value is a percentage, so 35 keeps the
                // current or dominant RGB and sets alpha to 0.35.
                occ.ViewOverrideColor = new Color4f((double)oc.R, (double)oc.G, (double)oc.B, this.ViewModel.OpacityToolSelectedOpacity / 100.0);
            }
            var ids = selectedOccurrences.Select(x => x.Id).ToList();
            if (selectedOccurrences.Length > 0)
                selectedOccurrences[0].OwnerCadDoc.SetColorForMultipleEntities(ids);
            this.MvcView.FireViewColorDirty();
        }

        /// <summary>
        /// React to property state changes.
        /// </summary>
        /// <param name="sender">Initiator of event</param>
        /// <param name="args">Event details</param>
        void View_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Refreshes all cross-section toolbar state from the renderer. Update fires this
            // property name at its end, so this branch also runs after every view switch.
            if (args.PropertyName == "EnableCrossSectionTool")
            {
                // The enable and disable buttons are usable only while the renderer has a root
                // node. The box cross-section panel is shown only when a model is loaded and the
                // tool is on.
                bool isModelLoaded = (this.MvcView.HasRootNode);

                this.ViewModel.DisableCrossSectionToolsButtonIsEnabled = isModelLoaded;
                this.ViewModel.EnableCrossSectionToolsButtonIsEnabled = isModelLoaded;
                this.ViewModel.BoxCrossSectionIsVisible = this.ViewModel.EnableCrossSectionToolsButtonIsEnabled && this.MvcView.EnableCrossSectionTool;
                this.ViewModel.BoxCrossSectionVisibility = this.ViewModel.EnableCrossSectionToolsButtonIsEnabled && this.MvcView.EnableCrossSectionTool
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                if (this.MvcView.EnableCrossSectionTool)
                {
                    this.ViewModel.EnableCrossSectionToolsButtonIsChecked = true;
                    this.ViewModel.DisableCrossSectionToolsButtonIsChecked = false;

                    // The button check states mirror the renderer's six clipping planes, using the
                    // same index order as the toggle handlers.
                    this.ViewModel.XPosCrossSectionButtonIsChecked = this.MvcView.ClippingPlaneIsEnabled(0);
                    this.ViewModel.XNegCrossSectionButtonIsChecked = this.MvcView.ClippingPlaneIsEnabled(1);
                    this.ViewModel.YPosCrossSectionButtonIsChecked = this.MvcView.ClippingPlaneIsEnabled(2);
                    this.ViewModel.YNegCrossSectionButtonIsChecked = this.MvcView.ClippingPlaneIsEnabled(3);
                    this.ViewModel.ZPosCrossSectionButtonIsChecked = this.MvcView.ClippingPlaneIsEnabled(4);
                    this.ViewModel.ZNegCrossSectionButtonIsChecked = this.MvcView.ClippingPlaneIsEnabled(5);

                    this.ViewModel.SetAsPrimaryClippingPlaneContextMenuItemIsEnabled = this.MvcView.CrossSectionPlaneIsSelected;

                    // The margin is formatted with the invariant culture so that the text can be
                    // parsed back by the invariant parse in HandleBoxCrossSectionMarginCommand.
                    this.ViewModel.BoxCrossSectionMarginEditValue = this.MvcView.BoxCrossSectionMargin.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    this.ViewModel.EnableCrossSectionToolsButtonIsChecked = false;
                    this.ViewModel.DisableCrossSectionToolsButtonIsChecked = true;
                    // Turning the tool off also discards the box clipping plane information held
                    // by the renderer.
                    this.MvcView.ClearBoxClippingPlaneInfo();
                }
            }
            // This is a separate if, not an else-if. An EnableCrossSectionTool change therefore
            // also passes through the chain below without matching any of its branches.
            if (args.PropertyName == "EnablePlacementWidgets")
            {
                this.ViewModel.PlacementToolIsVisible = this.MvcView.EnablePlacementWidgets;
            }
            else if (args.PropertyName == "RenderMode" || args.PropertyName == "RenderSettings")
            {
                // Only Solid and Illustration set a style button. In every other render mode both
                // style buttons keep their state, while the transparency and wireframe checks
                // below are refreshed for all modes.
                switch (this.MvcView.RenderMode)
                {
                    case RenderMode.Solid:
                        this.ViewModel.RenderStyleSolidButtonIsChecked = true;
                        break;

                    case RenderMode.Illustration:
                        this.ViewModel.RenderStyleIllustrationButtonIsChecked = true;
                        // In Illustration mode with transparency on, the view model's transparency
                        // command is executed once, through the same path the toolbar button uses.
                        if (this.MvcView.RenderSettings.Transparent)
                        {
                            this.ViewModel.RenderTransparentCommand.Execute(null);
                        }
                        break;
                }
                this.ViewModel.ViewTransparentButtonIsChecked = this.MvcView.RenderSettings.Transparent;
                this.ViewModel.ViewWireframeButtonIsChecked = this.MvcView.RenderSettings.Wireframe;
            }
            else if (args.PropertyName == "ShowColorTool")
            {
                this.ViewModel.ColorToolPopupIsOpen = true;
            }
            else if (args.PropertyName == "ShowOpacityTool")
            {
                // The opacity popup opens preset to the lowest opacity among the selected parts,
                // given as a percentage.
                this.ViewModel.OpacityToolSelectedOpacity = this.GetAverageOpacityOfSelectedCadOccurrences();
                this.ViewModel.OpacityToolPopupIsOpen = true;
            }
            else if (args.PropertyName == "ViewProjectionMode" || args.PropertyName == "CameraSettings")
            {
                // Change isChecked flag of perspective view mode button
                this.ViewModel.PerspectiveButtonIsChecked = this.MvcView.ViewProjectionMode == EViewProjectionMode.Perspective;
            }
        }

        /// <summary>
        /// Returns the minimum override opacity of the selected part occurrences, in percent,
        /// starting from 100. Parts at 0.8 and 0.5 give 50, and an empty selection or parts without
        /// an override give 100.
        /// </summary>
        private float GetAverageOpacityOfSelectedCadOccurrences()
        {
            var opacity = 100.0f;
            if (this.selection.ComponentOccurrenceCount > 0)
            {
                var selection = new RichSelection(this.selection, this.CadProduct, this.CadScriptDocument);
                foreach (var o in selection.GetComponentOccurrences().OfType<ICadPartOccurrence>())
                {
                    // A null OverrideOpacityToDisplay counts as fully opaque.
                    opacity = Math.Min(opacity, 100.0f * (o.OverrideOpacityToDisplay ?? 1.0f));
                }

            }
            return opacity;
        }

        /// <summary>
        ///  React to property changes.
        /// </summary>
        /// <param name="sender">Initiator of event</param>
        /// <param name="args">Event details</param>
        void ViewSelection_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // While DisableViewSelectionUpdate is in effect, view selection changes do not touch
            // the renderer at all.
            if (this.updateSelectionFromView)
            {
                if (args.PropertyName == "ViewId" || args.PropertyName == "AnimationFrameContainedViewId")
                {
                    // Only a change of animation frame turns the cross-section tool off. A plain
                    // view change keeps the tool's state before Update runs.
                    if (args.PropertyName == "AnimationFrameContainedViewId" && this.MvcView.EnableCrossSectionTool)
                    {
                        // disable crosssection tool at beginning of animation playback
                        this.MvcView.EnableCrossSectionTool = false;
                    }
                    this.Update();
                }
            }
        }

        void HandleSnapAnnotationToCameraPlaneEvent(object sender, EventArgs e)
        {
            // The matching 3D annotation occurrences are gathered first, so the loop below can add
            // to the selection without also enumerating it.
            var goccs = new List<ICadGdtOccurrence>();
            foreach (var item in this.selection)
            {
                var type = item.TypeOfEntity;
                if (type == EEntityType.gdtOcc)
                {
                    var entity = this.MvcView.GetGdtOccurrenceById(item.EntityId);
                    if (entity != null && entity.IsAnnotation3D)
                        goccs.Add(entity);
                }
            }
            foreach (var gdt in goccs)
            {
                var ann = this.CadScriptDocument.FindAnnotation3DFromGdtNode(gdt);
                // The annotation's normal and up direction are copied before snapping.
                // FindClosestLocation can then compare these old plane axes with the ones set by
                // SetToCurrentCameraPlane.
                var d1 = new Vector3d(ann.AnnotationPlaneNormal.X, ann.AnnotationPlaneNormal.Y, ann.AnnotationPlaneNormal.Z);
                var d2 = new Vector3d(ann.AnnotationPlaneUpDirection.X, ann.AnnotationPlaneUpDirection.Y, ann.AnnotationPlaneUpDirection.Z);
                this.MvcView.SetToCurrentCameraPlane(ann, gdt);
                // The text location is recomputed from the leader anchor and the text box corners
                // against the new plane. The placement correction and re-selection then follow for
                // each annotation.
                ann.TextLocation = this.FindClosestLocation(gdt, ann, d1, d2);
                this.CorrectAutomaticPlacementOfTextLocation(ann, gdt);
                // Each snapped annotation is added back to the selection so it stays selected
                // after the move.
                this.selection.Add(new SelectedChildOccurrenceItem(gdt.TypeOfEntity, gdt.Parent.Id, gdt.Id));
            }
            this.MvcView.SetDirty();
        }

        /// <summary>
        /// Same steps as the camera-plane snap, except that the new plane is the renderer's current
        /// primary plane.
        /// </summary>
        void HandleSnapAnnotationToModelPlaneEvent(object sender, EventArgs e)
        {
            var goccs = new List<ICadGdtOccurrence>();
            foreach (var item in this.selection)
            {
                var type = item.TypeOfEntity;
                if (type == EEntityType.gdtOcc)
                {
                    var entity = this.MvcView.GetGdtOccurrenceById(item.EntityId);
                    if (entity != null && entity.IsAnnotation3D)
                        goccs.Add(entity);
                }
            }
            foreach (var gdt in goccs)
            {
                var ann = this.CadScriptDocument.FindAnnotation3DFromGdtNode(gdt);
                var d1 = new Vector3d(ann.AnnotationPlaneNormal.X, ann.AnnotationPlaneNormal.Y, ann.AnnotationPlaneNormal.Z);
                var d2 = new Vector3d(ann.AnnotationPlaneUpDirection.X, ann.AnnotationPlaneUpDirection.Y, ann.AnnotationPlaneUpDirection.Z);
                this.MvcView.SetToCurrentPrimaryPlane(ann, gdt);
                ann.TextLocation = this.FindClosestLocation(gdt, ann, d1, d2);
                this.CorrectAutomaticPlacementOfTextLocation(ann, gdt);
                this.selection.Add(new SelectedChildOccurrenceItem(gdt.TypeOfEntity, gdt.Parent.Id, gdt.Id));
            }
            this.MvcView.SetDirty();
        }

        void HandleAddAnnotation3DEvent(object sender, Vector3d e)
        {
            // A point clicked in the renderer starts a new 3D annotation whose leader line ends
            // there.
            this.StartAnnotation(e);
        }

        void HandleEditAnnotation3DEvent(object sender, Tuple<IAnnotation3d, ICadGdtOccurrence> e)
        {
            // Edits made in the renderer are written back through the two-argument placement
            // correction, for the edited annotation and its GDT occurrence.
            this.CorrectAutomaticPlacementOfTextLocation(e.Item1, e.Item2);
        }

        void HandlePlaceOverlayTextBoxEvent(object sender, OverlayTextBoxData e)
        {
            this.StartOverlayTextBox(e);
        }

        void HandleBuildOverlayTextBoxEvent(object sender, Tuple<OverlayTextBoxData, ICadOverlayTextBoxOccurrence> e)
        {
            // A finished overlay text box edit copies its style, leader and rich text into the
            // existing script arguments and regenerates that one action.
            this.CorrectAutomaticPlacementOfTextLocation(e.Item1, e.Item2);
        }

        RichTextStyleEditor CreateRichTextStyleEditor()
        {
            // Each editor shares the controller's view model, so its controls bind to the same
            // style state. WindowInteropHelper makes the process's main window its owner.
            RichTextStyleEditor dialog = new RichTextStyleEditor();
            dialog.ViewModel = this.ViewModel;
            var w = new WindowInteropHelper(dialog);
            w.Owner = Process.GetCurrentProcess().MainWindowHandle;
            return dialog;
        }
        TextBoxStyleEditor CreateTextBoxStyleEditor()
        {
            TextBoxStyleEditor dialog = new TextBoxStyleEditor();
            dialog.ViewModel = this.ViewModel;
            var w = new WindowInteropHelper(dialog);
            w.Owner = Process.GetCurrentProcess().MainWindowHandle;
            return dialog;
        }

        void HandleShowRichTextStyleEditorEvent(object sender, Tuple<int, int> e)
        {
            if (this.richTextStyleEditor == null || !this.richTextStyleEditor.IsLoaded)
            {
                this.richTextStyleEditor = this.CreateRichTextStyleEditor();
            }
            // The editor is centered horizontally on the given screen point, with its bottom edge
            // on that point. For example, width 300 and height 120 at (500, 400) give Left 350 and
            // Top 280.
            this.richTextStyleEditor.Left = e.Item1 - this.richTextStyleEditor.Width / 2;
            this.richTextStyleEditor.Top = e.Item2 - this.richTextStyleEditor.Height;
            this.richTextStyleEditor.Show();
        }

        void HandleHideRichTextStyleEditorEvent(object sender, EventArgs e)
        {
            // If no editor is loaded, a new one is created here first, and then it is hidden.
            if (this.richTextStyleEditor == null || !this.richTextStyleEditor.IsLoaded)
            {
                this.richTextStyleEditor = this.CreateRichTextStyleEditor();
            }
            this.richTextStyleEditor.Hide();
        }

        void HandleShowTextBoxStyleEditorEvent(object sender, Tuple<int, int> e)
        {
            if (this.textBoxStyleEditor == null || !this.textBoxStyleEditor.IsLoaded)
            {
                this.textBoxStyleEditor = this.CreateTextBoxStyleEditor();
            }
            // Uses the same placement rule as the rich text editor: centered on the point, bottom
            // edge on the point.
            this.textBoxStyleEditor.Left = e.Item1 - this.textBoxStyleEditor.Width / 2;
            this.textBoxStyleEditor.Top = e.Item2 - this.textBoxStyleEditor.Height;
            this.textBoxStyleEditor.Show();
        }

        void HandleHideTextBoxStyleEditorEvent(object sender, EventArgs e)
        {
            if (this.textBoxStyleEditor == null || !this.textBoxStyleEditor.IsLoaded)
            {
                this.textBoxStyleEditor = this.CreateTextBoxStyleEditor();
            }
            this.textBoxStyleEditor.Hide();
        }

        /// <summary>
        /// Returns a new text location for an annotation whose plane was just snapped. The
        /// leader-line anchor is projected along the plane normal onto the plane through
        /// LeaderLineEndLocation. It is then shifted by the text box width and height, depending on
        /// which box corner was nearest the anchor and on whether the right and up axes reversed
        /// relative to the old normal d1 and old up d2.
        /// </summary>
        private Vector3d FindClosestLocation(ICadGdtOccurrence graphNode, IAnnotation3d ann, Vector3d d1, Vector3d d2)
        {
            Vector3d revNormal = new Vector3d(-ann.AnnotationPlaneNormal.X, -ann.AnnotationPlaneNormal.Y, -ann.AnnotationPlaneNormal.Z);
            Vector3d normal = ann.AnnotationPlaneNormal;
            // The anchor and the four text box corners are read from the renderer for the graph
            // node after the snap.
            Vector3d anchor = this.MvcView.GetAnnotation3DTextLocationLeaderLineAnchor(graphNode);
            Vector3d[] box = new Vector3d[4];
            box[0] = this.MvcView.GetAnnotation3DTextBox0(graphNode);
            box[1] = this.MvcView.GetAnnotation3DTextBox1(graphNode);
            box[2] = this.MvcView.GetAnnotation3DTextBox2(graphNode);
            box[3] = this.MvcView.GetAnnotation3DTextBox3(graphNode);
            double[] dist = new double[4];
            dist[0] = this.ComputeDistance(anchor, box[0]);
            dist[1] = this.ComputeDistance(anchor, box[1]);
            dist[2] = this.ComputeDistance(anchor, box[2]);
            dist[3] = this.ComputeDistance(anchor, box[3]);
            int min = 0;
            double tempMin = dist[0];
            // min ends as the index of the corner nearest the anchor. On equal distances the lower
            // index wins, because only a strictly smaller distance replaces it.
            for (int i = 1; i < 4; i++)
            {
                if (dist[i] < tempMin)
                {
                    min = i;
                    tempMin = dist[i];
                }
            }
            // The anchor is passed first and the reversed normal second. The result is |n·anchor -
            // n·leaderEnd| / |n·n|, which for a unit normal is the distance from the anchor to the
            // annotation plane.
            double xD = this.ComputeAnnotationPlaneIntersection(anchor, revNormal, ann.LeaderLineEndLocation, normal);
            Vector3d p1ToCam = revNormal;
            p1ToCam = p1ToCam.NormalizeInPlace();
            Vector3d xP1 = new Vector3d(anchor.X, anchor.Y, anchor.Z);
            Vector3d xP2 = new Vector3d(anchor.X, anchor.Y, anchor.Z);
            // The two candidates step xD along the unit reversed normal in both directions,
            // because the absolute value hides which side of the plane the anchor is on.
            xP1.X += p1ToCam.X * xD;
            xP1.Y += p1ToCam.Y * xD;
            xP1.Z += p1ToCam.Z * xD;
            xP2.X -= p1ToCam.X * xD;
            xP2.Y -= p1ToCam.Y * xD;
            xP2.Z -= p1ToCam.Z * xD;
            double b = this.ComputeB(ann.LeaderLineEndLocation, normal);
            double dotX1D = normal.X * xP1.X + normal.Y * xP1.Y + normal.Z * xP1.Z + b;
            double dotX2D = normal.X * xP2.X + normal.Y * xP2.Y + normal.Z * xP2.Z + b;
            // Each candidate is put into the plane equation n·x + b, and the one on or nearest the
            // plane is kept. Example: an anchor at z = 2 above the plane z = 0 with normal +Z
            // gives candidates at z = 0 and z = 4; the first scores 0 and is kept.
            Vector3d result = Math.Abs(dotX1D) < Math.Abs(dotX2D) ? xP1 : xP2; //correct closest point to anchor
            Vector3d annPlaneUpright = new Vector3d(ann.AnnotationPlaneUpDirection.X, ann.AnnotationPlaneUpDirection.Y, ann.AnnotationPlaneUpDirection.Z);
            Vector3d annPlaneNormal = new Vector3d(ann.AnnotationPlaneNormal.X, ann.AnnotationPlaneNormal.Y, ann.AnnotationPlaneNormal.Z);
            // The new right axis is up × normal. All three axes are normalized before they scale
            // the box offsets.
            Vector3d annPlaneRight = annPlaneUpright.Cross(annPlaneNormal);
            annPlaneRight = annPlaneRight.NormalizeInPlace();
            annPlaneUpright = annPlaneUpright.NormalizeInPlace();
            annPlaneNormal = annPlaneNormal.NormalizeInPlace();
            // Width is measured from corner 0 to corner 1 and height from corner 1 to corner 2, so
            // the renderer's corners must follow one another around the box.
            double boxWidth = this.ComputeDistance(box[0], box[1]);
            double boxHeight = this.ComputeDistance(box[1], box[2]);
            Vector3d p1 = new Vector3d(d1.X, d1.Y, d1.Z); //norm to annotation plane
            Vector3d p2 = new Vector3d(d2.X, d2.Y, d2.Z); //up counts as p2
            // cross = old up × old normal, the old right axis, built in the same operand order as
            // annPlaneRight.
            Vector3d cross = p2.Cross(p1);
            double angle = this.ComputeAngle(annPlaneRight, cross);
            double angle2 = this.ComputeAngle(annPlaneUpright, p2);
            double annPlane1Sign = 1.0;
            double annPlane2Sign = 1.0;
            // An angle above 90 degrees means the axis reversed direction during the snap.
            // ComputeAngle returns 0 for a zero-length vector, so a degenerate axis counts as not
            // reversed.
            if (angle > (Math.PI / 2.0))
            {
                annPlane1Sign = -1.0;
            }
            if (angle2 > (Math.PI / 2.0))
            {
                annPlane2Sign = -1.0;
            }
            // In each combination of reversals, one corner needs no shift: corner 0 when neither
            // axis reversed, corner 3 when only up reversed, corner 1 when only right reversed,
            // and corner 2 when both did. The other three corners move the result by minus the
            // width along right, by the height along up, or by both.
            if (annPlane1Sign > 0)
            {
                if (annPlane2Sign > 0)
                {
                    // Example with no reversal: nearest corner 1 moves the result left by
                    // boxWidth, corner 2 moves it left and up, and corner 3 moves it up only.
                    if (min == 1)
                    {
                        result.X -= annPlaneRight.X * boxWidth;
                        result.Y -= annPlaneRight.Y * boxWidth;
                        result.Z -= annPlaneRight.Z * boxWidth;
                    }
                    else if (min == 2)
                    {
                        result.X -= annPlaneRight.X * boxWidth;
                        result.Y -= annPlaneRight.Y * boxWidth;
                        result.Z -= annPlaneRight.Z * boxWidth;
                        result.X += annPlaneUpright.X * boxHeight;
                        result.Y += annPlaneUpright.Y * boxHeight;
                        result.Z += annPlaneUpright.Z * boxHeight;
                    }
                    else if (min == 3)
                    {
                        result.X += annPlaneUpright.X * boxHeight;
                        result.Y += annPlaneUpright.Y * boxHeight;
                        result.Z += annPlaneUpright.Z * boxHeight;
                    }
                }
                else    // annPlane2Sign <= 0
                {
                    if (min == 2)
                    {
                        result.X -= annPlaneRight.X * boxWidth;
                        result.Y -= annPlaneRight.Y * boxWidth;
                        result.Z -= annPlaneRight.Z * boxWidth;
                    }
                    else if (min == 1)
                    {
                        result.X -= annPlaneRight.X * boxWidth;
                        result.Y -= annPlaneRight.Y * boxWidth;
                        result.Z -= annPlaneRight.Z * boxWidth;
                        result.X += annPlaneUpright.X * boxHeight;
                        result.Y += annPlaneUpright.Y * boxHeight;
                        result.Z += annPlaneUpright.Z * boxHeight;
                    }
                    else if (min == 0)
                    {
                        result.X += annPlaneUpright.X * boxHeight;
                        result.Y += annPlaneUpright.Y * boxHeight;
                        result.Z += annPlaneUpright.Z * boxHeight;
                    }
                }
            }
            else
            {
                if (annPlane2Sign > 0)
                {
                    if (min == 0)
                    {
                        result.X -= annPlaneRight.X * boxWidth;
                        result.Y -= annPlaneRight.Y * boxWidth;
                        result.Z -= annPlaneRight.Z * boxWidth;
                    }
                    else if (min == 3)
                    {
                        result.X -= annPlaneRight.X * boxWidth;
                        result.Y -= annPlaneRight.Y * boxWidth;
                        result.Z -= annPlaneRight.Z * boxWidth;
                        result.X += annPlaneUpright.X * boxHeight;
                        result.Y += annPlaneUpright.Y * boxHeight;
                        result.Z += annPlaneUpright.Z * boxHeight;
                    }
                    else if (min == 2)
                    {
                        result.X += annPlaneUpright.X * boxHeight;
                        result.Y += annPlaneUpright.Y * boxHeight;
                        result.Z += annPlaneUpright.Z * boxHeight;
                    }
                }
                else
                {
                    if (min == 3)
                    {
                        result.X -= annPlaneRight.X * boxWidth;
                        result.Y -= annPlaneRight.Y * boxWidth;
                        result.Z -= annPlaneRight.Z * boxWidth;
                    }
                    else if (min == 0)
                    {
                        result.X -= annPlaneRight.X * boxWidth;
                        result.Y -= annPlaneRight.Y * boxWidth;
                        result.Z -= annPlaneRight.Z * boxWidth;
                        result.X += annPlaneUpright.X * boxHeight;
                        result.Y += annPlaneUpright.Y * boxHeight;
                        result.Z += annPlaneUpright.Z * boxHeight;
                    }
                    else if (min == 1)
                    {
                        result.X += annPlaneUpright.X * boxHeight;
                        result.Y += annPlaneUpright.Y * boxHeight;
                        result.Z += annPlaneUpright.Z * boxHeight;
                    }
                }
            }
            return result;
        }

        private double ComputeB(Vector3d point, Vector3d normal)
        {
            // Returns the constant b of the plane n·x + b = 0 through the given point. Normal (0,
            // 0, 1) through (0, 0, 5) gives b = -5, so every point with z = 5 evaluates to 0.
            return -((normal.X * point.X) +
                     (normal.Y * point.Y) +
                     (normal.Z * point.Z));
        }

        private double ComputeDistance(Vector3d p1, Vector3d p2)
        {
            double xD = p2.X - p1.X;
            double yD = p2.Y - p1.Y;
            double zD = p2.Z - p1.Z;
            // Euclidean distance; (0, 0, 0) to (3, 4, 0) gives 5.
            return Math.Sqrt((xD * xD) + (yD * yD) + (zD * zD));
        }

        private double ComputeAngle(Vector3d p1, Vector3d p2)
        {
            // Returns the angle between two vectors in radians, from 0 to pi. A zero-length input
            // returns 0 instead of dividing by zero. Cosines within 1e-8 of ±1 are clamped, so
            // rounding such as 1.0000000002 cannot make Acos return NaN.
            double p1Length = Math.Sqrt(p1.X * p1.X + p1.Y * p1.Y + p1.Z * p1.Z);
            double p2Length = Math.Sqrt(p2.X * p2.X + p2.Y * p2.Y + p2.Z * p2.Z);
            if (p1Length == 0 || p2Length == 0)
            {
                return 0.0;
            }
            double cosVal = (p1.X * p2.X + p1.Y * p2.Y + p1.Z * p2.Z) / (p1Length * p2Length);
            if (cosVal > 0.99999999)
            {
                cosVal = 1.0;
            }
            if (cosVal < -0.99999999)
            {
                cosVal = -1.0;
            }
            return (Math.Acos(cosVal));
        }

        //computes the distance the line (defined by the normal and one point of the line) intersects the plane
        private double ComputeAnnotationPlaneIntersection(Vector3d normal, Vector3d point, Vector3d planeD, Vector3d planeNormal)
        {
            // Computes |-(b + n·first argument) / (n·second argument)|, where b is the plane
            // constant through planeD. FindClosestLocation passes the anchor point as the first
            // argument and the reversed normal as the second.
            return Math.Abs(-(ComputeB(planeD, planeNormal) +
                              (planeNormal.X * normal.X) +
                              (planeNormal.Y * normal.Y) +
                              (planeNormal.Z * normal.Z)) /
                           ((planeNormal.X * point.X) +
                            (planeNormal.Y * point.Y) +
                            (planeNormal.Z * point.Z)));
        }

        void HandleHighlightSelectionEvent()
        {
            // The annotation created by StartAnnotation is added to the selection first, and then
            // the whole selection is highlighted in Added mode.
            if (this.selectedAnnotation3D != null)
                this.selection.Add(new SelectedChildOccurrenceItem(this.selectedAnnotation3D.TypeOfEntity, this.selectedAnnotation3D.Parent.Id, this.selectedAnnotation3D.Id));
            this.HighlightSelection(this.selection, EHighlightMode.Added);
        }

        void CorrectAutomaticPlacementOfTextLocation(IAnnotation3d e)
        {
            // The target occurrence comes from the renderer's annotation occurrence id. When no
            // occurrence matches that id, the annotation is left without a target.
            var c = this.CadProduct.OccurrenceById(this.renderer.GetAnnotationOccurrenceId());
            if (c == null)
                return;
            // The target's fingerprint, world-space centroid and geometric signature amount are
            // recorded on the annotation.
            e.TargetOccurrence = c.Fingerprint;
            e.TargetOccurrenceCentroid = c.GetCentroidInWcs();
            e.TargetOccurrenceAmount = c.Instance.ReferencedEntity.GeometricSignature.Amount;
        }

        #region Properties

        /// <summary>
        /// Gets or sets the renderer view driven by this controller.
        /// </summary>
        public ICoreRenderer MvcView
        {
            get => this.renderer;
            set
            {
                // Handlers are detached from the old renderer before being attached to the new
                // one. Replacing the view therefore never leaves two renderers calling this
                // controller through these eleven events.
                if (this.renderer != null)
                {
                    this.renderer.SnapAnnotationToCameraPlaneEvent -= this.HandleSnapAnnotationToCameraPlaneEvent;
                    this.renderer.SnapAnnotationToModelPlaneEvent -= this.HandleSnapAnnotationToModelPlaneEvent;
                    this.renderer.AddAnnotation3DEvent -= this.HandleAddAnnotation3DEvent;
                    this.renderer.EditAnnotation3DEvent -= this.HandleEditAnnotation3DEvent;
                    this.renderer.PlaceOverlayTextBoxEvent -= this.HandlePlaceOverlayTextBoxEvent;
                    this.renderer.BuildOverlayTextBoxEvent -= this.HandleBuildOverlayTextBoxEvent;
                    this.renderer.PlaceArrowCharmEvent -= this.HandlePlaceArrowCharmEvent;
                    this.renderer.ShowRichTextStyleEditorEvent -= this.HandleShowRichTextStyleEditorEvent;
                    this.renderer.HideRichTextStyleEditorEvent -= this.HandleHideRichTextStyleEditorEvent;
                    this.renderer.ShowTextBoxStyleEditorEvent -= this.HandleShowTextBoxStyleEditorEvent;
                    this.renderer.HideTextBoxStyleEditorEvent -= this.HandleHideTextBoxStyleEditorEvent;
                }
                this.renderer = value;
                if (this.renderer != null)
                {
                    this.renderer.SnapAnnotationToCameraPlaneEvent += this.HandleSnapAnnotationToCameraPlaneEvent;
                    this.renderer.SnapAnnotationToModelPlaneEvent += this.HandleSnapAnnotationToModelPlaneEvent;

                    this.renderer.AddAnnotation3DEvent += this.HandleAddAnnotation3DEvent;
                    this.renderer.EditAnnotation3DEvent += this.HandleEditAnnotation3DEvent;

                    this.renderer.PlaceOverlayTextBoxEvent += this.HandlePlaceOverlayTextBoxEvent;
                    this.renderer.BuildOverlayTextBoxEvent += this.HandleBuildOverlayTextBoxEvent;

                    this.renderer.PlaceArrowCharmEvent += this.HandlePlaceArrowCharmEvent;

                    this.renderer.ShowRichTextStyleEditorEvent += this.HandleShowRichTextStyleEditorEvent;
                    this.renderer.HideRichTextStyleEditorEvent += this.HandleHideRichTextStyleEditorEvent;

                    this.renderer.ShowTextBoxStyleEditorEvent += this.HandleShowTextBoxStyleEditorEvent;
                    this.renderer.HideTextBoxStyleEditorEvent += this.HandleHideTextBoxStyleEditorEvent;
                }
            }
        }


        /// <summary>
        /// Find the last created charm via its fingerprint in the CadProduct.
        /// </summary>
        /// <returns>ICadPart with a matching Fingerprint.</returns>
        public ICadPart GetLastCreatedCharm()
        {
            // The newest charm is read from the last arguments entry of the first AddCharmCmd. The
            // result is null when that command is absent or the entry has no fingerprint.
            var cmd = this.CadScriptDocument.FindFirstCommandWithName("AddCharmCmd") as IAddCharmCmd;
            if (cmd != null)
            {
                var args = cmd.CommandArgsList.Last() as IAddCharmCmdArgs;
                if (args.Fingerprint != null)
                    return (ICadPart)this.CadProduct.FindEntityByFingerprint(args.Fingerprint);
            }
            return null;
        }

        /// <summary>
        /// Find the integer part of the last created 3d annotation's Action Id.
        /// </summary>
        /// <returns>Integer the part of the last created 3d annotation's action id.</returns>
        public int GetLastCreatedAnnotation3DActionId()
        {
            // Same lookup for annotations: returns the last arguments entry's ActionId, or -1 when
            // there is no AddAnnotationsCmd.
            var cmd = this.CadScriptDocument.FindFirstCommandWithName("AddAnnotationsCmd") as IAddAnnotationsCmd;
            if (cmd != null)
                return cmd.CommandArgsList.Last().ActionId;
            return -1;
        }

        /// <summary>
        /// Get the CadProduct associated with the current view.
        /// </summary>
        /// <returns>The CadProduct associated with the current view.</returns>
        ICadProduct CadProduct
        {
            // Read from the application controller on every access, so the value always follows
            // the controller's current product and is never cached here.
            get { return this.appCtrl.CadProduct; }
        }

        /// <summary>
        /// Get the CadScriptDocument associated with the current view.
        /// </summary>
        /// <returns>The CadScriptDocument associated with the current view.</returns>
        ICadScriptDocument CadScriptDocument
        {
            get { return this.appCtrl.CadScriptDocument; }
        }

        #endregion

        #region Controller

        /// <summary>
        /// Update app view controller to reflect the state of the underlying model CadProduct.<para/>
        /// Also sets the current ViewId the view control should bind to.
        /// </summary>
        public void Update()
        {
            // Without a product, only the cross-section toolbar is refreshed, through the
            // EnableCrossSectionTool property change.
            if (this.CadProduct == null)
            {
                this.MvcView.FirePropertyChanged("EnableCrossSectionTool");
                return;
            }

            INamedView namedView = null;
            var recalculateViewColors = false;
            var useCurrentViewCameraSettings = false;
            ICameraSettings cameraSettings = null;

            // For a named view selection, the view is looked up by id. It is then moved from the
            // owning component's local coordinates into world coordinates using the occurrence
            // ParentOccurrenceId.
            if (this.ViewSelection.LatestSelectionType == ViewSelection.SelectionType.NamedView)
            {
                namedView = this.CadProduct.GetViewById(this.ViewSelection.ViewId);
                recalculateViewColors = this.ViewSelection.IsViewDirty;
                if (namedView != null && this.appCtrl.CadProduct.RootAssembly != null)
                {
                    // transform view from component local coords to world coords
                    var occ = this.appCtrl.CadProduct.OccurrenceById(this.ViewSelection.ParentOccurrenceId);
                    namedView = namedView.TransformWithRespectToOwnerOccurrence(occ, this.CadProduct);
                }
            }
            else // animation frame selection
            {
                // For an animation frame, the script document supplies the contained view. If the
                // frame has UseThisCamera false, the view is passed on with useViewCameraSettings
                // true. Otherwise the evaluated frame's camera settings, when found, replace the
                // view's own camera.
                var av = this.CadScriptDocument.GetAnimationFrameById(this.ViewSelection.AnimationSequenceId, this.ViewSelection.AnimationFrameContainedViewId);
                if (av != null)
                {
                    namedView = av.ContainedView;
                    if (!av.UseThisCamera)
                        useCurrentViewCameraSettings = true;
                }
                if (!useCurrentViewCameraSettings)
                {
                    var evaluatedFrame = this.CadProduct.GetAnimationFrameById(this.ViewSelection.AnimationSequenceId, this.ViewSelection.AnimationFrameContainedViewId);
                    if (evaluatedFrame != null)
                        cameraSettings = evaluatedFrame.CameraSettings;
                }
                recalculateViewColors = this.ViewSelection.IsAnimationFrameDirty;
            }

            // A dirty view or frame is not reapplied here, and nothing is rendered when no view
            // was resolved. The stale-selection cleanup and toolbar refresh below still run in
            // both cases.
            if (namedView != null && !recalculateViewColors)
                this.SetupRenderViewControl(namedView, cameraSettings, useCurrentViewCameraSettings);

            // remove any selected items that were not part of the current named view
            if (this.selection != null)
            {
                // Selected ids that RichSelection reports as outside the current view are removed
                // one entity id at a time.
                foreach (var eid in RichSelection.GetIdsToClean(this.selection, this.CadProduct, this.CadScriptDocument))
                {
                    this.selection.RemoveItemsWithEntityId(eid);
                }
            }

            // Fired last so that View_PropertyChanged sees the final cross-section and clipping
            // state when it refreshes the toolbar.
            this.MvcView.FirePropertyChanged("EnableCrossSectionTool");
        }


        void HandleHandleAnnotation3DCompletedEvent(IAnnotation3d ann)
        {
            // The published name is generated from the names of existing 3D annotations, with base
            // "Note" and separator '-', so each new annotation gets a distinct name.
            ann.PublishedName = NameHelpers.GenerateNextName(CadProduct.GdtAnnotations
                .Where(x => x.IsAnnotation3D == true)
                .Select(gdtOcc => gdtOcc.PublishedName), "Note", true, '-');
            ann.AnnotationText = "Note";
            // The annotation enters the model as new AddAnnotationsCmd arguments, after which the
            // project is marked unsaved.
            this.CadScriptDocument.AddNewAnnotation(new AddAnnotationsCmdArgs("AddAnnotationsCmd") { Annotation3D = ann }, CadProduct, new ProgressTracker());
            this.appCtrl.SetVariableInCommandContainer("IsProjectSaved", false);
        }

        IAddAnnotationsCmdArgs GetCommandRunningAssociatedWithGdtOccurrence(ICadGdtOccurrence graphNode)
        {
            // Finds the arguments of the first AddAnnotationsCmd by the graph node's ActionId.
            // Returns null when that command is missing or the arguments are of another type.
            return (this.CadScriptDocument.FindFirstCommandWithName("AddAnnotationsCmd") as IAddAnnotationsCmd)?.GetCommandArgByActionId(graphNode.ActionId) as IAddAnnotationsCmdArgs;
        }

        IEnumerable<ICadGdtOccurrence> GetCadGdtOccurrenceListFromAnnotation3D(IAnnotation3d annotation3D)
        {
            // Returns null when there is no AddAnnotationsCmd. StartAnnotation takes the first
            // occurrence from this list.
            return (this.CadScriptDocument.FindFirstCommandWithName("AddAnnotationsCmd") as IAddAnnotationsCmd)?.FindGdtOccurrencesFromAnnotation(annotation3D);
        }

        ViewSelection ViewSelection
        {
            // Read from the command container on every access; it is the same object the
            // constructor subscribed to.
            get { return (ViewSelection)this.appCtrl.CommandContainer.GetVariable("ViewSelection"); }
        }

        void IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(bool include)
        {
            renderer.IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(include);
        }

        void SetupRenderViewControl(INamedView namedView, ICameraSettings overrideViewCameraSettings, bool useViewCameraSettings)
        {
            // Nothing is applied until the product has a root assembly and the tree provider knows
            // the root occurrence.
            if (this.appCtrl.CadProduct.RootAssembly == null)
                return;

            if (this.treeObjectProvider.GetTreeObject(this.CadProduct.RootOccurrence.Id) == null)
                return;

            // Redraw is suspended while the view's state is applied, and resumed just before the
            // explicit RedrawScene at the end. ChangingView stays true over the same span.
            this.renderer.ChangingView = true;
            this.renderer.SuspendRedraw();

            // Visibility is applied with body occurrences kept out of part-occurrence show
            // operations. The flag is restored before placements are set.
            this.IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(false);
            this.RenderEntitiesToShowForView(namedView);
            this.IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(true);
            this.RenderPlacementDataForView(namedView);
            this.RenderColorOverrideForView(namedView);
            this.RenderFlashingDataForView(namedView);

            // Highlights for the whole selection are reapplied after visibility and colors are
            // set, first in Hover mode and then in Added mode.
            if (this.selection != null)
            {
                this.HighlightSelection(this.selection, EHighlightMode.Hover);
                this.HighlightSelection(this.selection, EHighlightMode.Added);
            }

            // A view with clipping planes sets both the box cross-section data and the plane list.
            // A view without them only clears the box data.
            if (namedView.ClippingPlanes != null)
            {
                this.renderer.SetBoxCrossSectionClippingPlaneInfo(namedView);
                this.renderer.SetClippingPlanes(namedView.ClippingPlanes.ToList());
            }
            else
            {
                this.renderer.ClearBoxClippingPlaneInfo();
            }

            // The camera is either set up from the view itself, or from the override settings with
            // the view as fallback. SetupCameraWithView(null, true) then runs in both cases.
            if (useViewCameraSettings)
            {
                this.renderer.SetupCameraWithView(namedView, false);
            }
            else
            {
                var cameraSettings = overrideViewCameraSettings ?? namedView;
                this.renderer.SetCameraSettings(cameraSettings, true);
            }

            this.renderer.SetupCameraWithView(null, true);
            this.renderer.RenderMode = namedView.RenderMode;

            // The placement, box cross-section and view color dirty flags are reset after the
            // view's own state is applied, so they reflect only changes made afterwards.
            this.renderer.ResetPlacementDirtyFlag();
            this.renderer.ResetBoxCrossSectionDirtyFlag();
            this.renderer.ResetViewColorDirtyFlag();
            this.renderer.ResumeRedraw();
            this.renderer.RedrawScene();

            this.renderer.ChangingView = false;
        }

        void RenderFlashingDataForView(INamedView namedView)
        {
            // Clears ViewFlashing on every part that is currently flashing, then sets it on the
            // set EvaluatedNamedView builds for the view.
            var oldFlashingIds = new List<int>();
            var namedViewFlashingSet = new List<ICadPartOccurrence>();
            foreach (var po in this.CadProduct.Occurrences.OfType<ICadPartOccurrence>())
            {
                if (po.ViewFlashing)
                {
                    oldFlashingIds.Add(po.Id);
                    namedViewFlashingSet.Add(po);
                    po.ViewFlashing = false;
                }
            }

            var newFlashingIds = new List<int>();
            var newFlashingSet = EvaluatedNamedView.BuildNewFlashSet(this.appCtrl.CadDocument, namedView, false);
            if (newFlashingSet != null)
            {
                foreach (var po in newFlashingSet)
                {
                    newFlashingIds.Add(po.Id);
                    po.ViewFlashing = true;
                }
            }

            // Observers are notified only for parts that were flashing before; the parts of the
            // new set are just flagged.
            if (namedViewFlashingSet.Count > 0)
            {
                foreach (var part in namedViewFlashingSet)
                    part.NotifyObservers(null, DocUpdateType.ViewOverride);
            }

            // Old ids are switched off before new ones are switched on, so a part in both sets,
            // say id 7, ends up flashing.
            this.renderer.SetFlashing(oldFlashingIds, false);
            this.renderer.SetFlashing(newFlashingIds, true);
        }

        void RenderColorOverrideForView(INamedView namedView)
        {
            var colorsToUpdate = new Dictionary<int, ICadPartOccurrence>();
            // Sweep that removes every part's override color and opacity, recording each touched
            // part once in colorsToUpdate.
            if (setViewOverrideColorsFromModel)
            {
                foreach (var po in this.CadProduct.Occurrences.OfType<ICadPartOccurrence>())
                {
                    if (po.ViewOverrideColor != null)
                    {
                        po.ViewOverrideColor = null;
                        if (!colorsToUpdate.ContainsKey(po.Id))
                            colorsToUpdate.Add(po.Id, po);
                    }

                    if (po.QueryViewOverrideOpacity != null)
                    {
                        po.QueryViewOverrideOpacity = null;
                        if (!colorsToUpdate.ContainsKey(po.Id))
                            colorsToUpdate.Add(po.Id, po);
                    }
                }
                // Cleared after the sweep. Applying any override below sets it again, so the next
                // call sweeps only if this view applied at least one override.
                this.setViewOverrideColorsFromModel = false; // only reset when needed
            }

            var newOverrideColorMap = EvaluatedNamedView.BuildNewColorOverrideMap(this.appCtrl.CadDocument, namedView, false);
            if (newOverrideColorMap != null)
            {
                foreach (var kv in newOverrideColorMap)
                {
                    // Color and opacity overrides from the view are applied separately, and both
                    // record the part in the same dictionary.
                    RenderColorOverrideForPartOccurrence((ICadPartOccurrence)kv.Key, colorsToUpdate, kv.Value);
                }
            }

            var newOverrideOpacityMap = EvaluatedNamedView.BuildNewOpacityOverrideMap(this.appCtrl.CadDocument, namedView, false);
            if (newOverrideOpacityMap != null)
            {
                foreach (var kv in newOverrideOpacityMap)
                {
                    RenderOpacityOverrideForPartOccurrence((ICadPartOccurrence)kv.Key, colorsToUpdate, kv.Value);
                }
            }

            if (colorsToUpdate.Count > 0)
            {
                // Each touched part is notified exactly once with ViewOverrideRebuild, because
                // colorsToUpdate is keyed by occurrence id.
                foreach (var part in colorsToUpdate.Values)
                    part.NotifyObservers(null, DocUpdateType.ViewOverrideRebuild); // force new color textures
            }
        }

        private void HandleRefreshViewOverrideColorsEvent(object sender, EventArgs args)
        {
            // Raised only by the concrete RenderView. Reapplies visibility and override colors for
            // the view named by ViewSelection.ViewId, and redraws even when no such view exists.
            if (this.CadProduct == null)
                return;

            var namedView = this.CadProduct.GetViewById(this.ViewSelection.ViewId);
            if (namedView != null)
            {
                // ChangingView covers only the visibility step; the color overrides are applied
                // after it is turned off again.
                this.renderer.ChangingView = true;
                this.IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(false);
                this.RenderEntitiesToShowForView(namedView);
                this.IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(true);
                this.renderer.ChangingView = false;
                this.RenderColorOverrideForView(namedView);
            }

            this.renderer.RedrawScene();
        }

        void RenderColorOverrideForPartOccurrence(ICadPartOccurrence occ, Dictionary<int, ICadPartOccurrence> colorsToUpdate, Color4f colorOverride)
        {
            // Records the part for notification and sets setViewOverrideColorsFromModel, so the
            // next view change strips this override first.
            occ.ViewOverrideColor = colorOverride;
            if (!colorsToUpdate.ContainsKey(occ.Id))
                colorsToUpdate.Add(occ.Id, occ);
            this.setViewOverrideColorsFromModel = true;
        }

        void RenderOpacityOverrideForPartOccurrence(ICadPartOccurrence occ, Dictionary<int, ICadPartOccurrence> colorsToUpdate, float opacity)
        {
            // Same bookkeeping as for color overrides, but for opacity.
            occ.QueryViewOverrideOpacity = opacity;
            if (!colorsToUpdate.ContainsKey(occ.Id))
                colorsToUpdate.Add(occ.Id, occ);
            this.setViewOverrideColorsFromModel = true;
        }

        void RenderPlacementDataForView(INamedView namedView)
        {
            var entityIds = this.CadProduct.Occurrences.Select(x => x.Id).ToList();
            // Every occurrence's placement and coordinate system is reset first, so occurrences
            // the view does not mention keep the reset state.
            this.renderer.ResetPlacementAndCoordinateSystems(entityIds); // reset all placements

            var namedViewEntityIds = new List<int>();
            var namedViewMatrixList = new List<Matrix4x4>();
            var namedViewCoordinateSystems = new List<Matrix4x4>();
            var animationPlacements = new List<Matrix4x4>();
            var animationCoordinateSystems = new List<Matrix4x4>();

            foreach (var e in namedView.Placement)
            {
                // View placements are keyed by fingerprint. Entries whose fingerprint finds no
                // occurrence are skipped, and the five lists grow together so their indices stay
                // aligned.
                var occ = this.CadProduct.FindOccurrenceByFingerprint(e.Key);
                if (occ != null)
                {
                    namedViewEntityIds.Add(occ.Id);
                    namedViewMatrixList.Add(e.Value.Placement);
                    namedViewCoordinateSystems.Add(e.Value.CoordinateSystem);
                    animationPlacements.Add(e.Value.AnimationPlacement);
                    animationCoordinateSystems.Add(e.Value.AnimationCoordinateSystem);
                }
            }
            // Placements, coordinate systems and their animation counterparts are passed as
            // parallel lists against the same entity ids.
            this.renderer.SetPlacements(namedViewEntityIds, namedViewMatrixList);
            this.renderer.SetCoordinateSystems(namedViewEntityIds, namedViewCoordinateSystems);
            this.renderer.SetAnimationPlacements(namedViewEntityIds, animationPlacements);
            this.renderer.SetAnimationCoordinateSystems(namedViewEntityIds, animationCoordinateSystems);
        }

        void RenderEntitiesToShowForView(INamedView namedView)
        {
            var highIds = new List<int>(100);
            var lowIds = new List<int>(100);

            // The view's explicit entities and its query results are merged. Component and part
            // occurrences are placed before every other entity type.
            foreach (var e in EntityVisibilityMap.GetUnionOfRawViewEntities(this.appCtrl.CadDocument, namedView.EntitiesToShow, namedView.Queries, new Dictionary<int, ICadOccurrence[]>()))
            {
                if (e == null)
                    System.Console.WriteLine("HideOrShowViewOccurrences:  Missing entity!");
                else if ((e.TypeOfEntity & (EEntityType.compOcc | EEntityType.partOcc)) != 0)
                    highIds.Add(e.Id);
                else
                    lowIds.Add(e.Id);
            }
            var ids = highIds.Concat(lowIds);

            // A current view hides from the root and then shows the list progressively. A legacy
            // hide view first shows everything from the root, then passes the list to
            // ShowOrHideObjects in immediate mode.
            if (!namedView.IsLegacyHideView)
            {
                this.renderer.HideThenShowObjects(new List<int>() { this.CadProduct.RootOccurrence.Id }, ids.ToList(), false, EHideShowMode.Progressive);
            }
            else
            {
                this.renderer.ShowAll(this.CadProduct.RootOccurrence.Id);
                this.renderer.ShowOrHideObjects(ids.ToList(), EHideShowMode.Immediate, false);
            }
        }

        AnnotationSettings AnnotationSettingsForFrame
        {
            // The font, colors and alignment for new annotations are read from the
            // InspectorAnnotationSettings variable on every access.
            get { return this.appCtrl.GetVariableFromCommandContainer<AnnotationSettings>("InspectorAnnotationSettings"); }
        }

        #endregion

        #region IAnimationTarget Members

        public void StartAnimation(IEvaluatedAnimationSequence sequence)
        {
            // An empty sequence leaves everything unchanged, including currentlyPlayingFrame.
            if (sequence.FrameCount == 0)
                return;
            if (this.renderer.EnableCrossSectionTool)
                this.renderer.EnableCrossSectionTool = false;
            // The view of the first valid frame is applied for visibility, placement, colors and
            // flashing, and its camera is set. A null frame still clears currentlyPlayingFrame.
            var frame = sequence.FirstValidFrame;
            if (frame != null)
            {
                renderer.ChangingView = true;
                this.UpdateAnimationFrame(frame.OriginalView);
                this.RenderPlacementDataForView(frame.OriginalView);
                this.RenderColorOverrideForView(frame.OriginalView);
                this.RenderFlashingDataForView(frame.OriginalView);

                this.renderer.SetCameraSettings(frame.CameraSettings, true);
                renderer.ChangingView = false;
            }
            this.currentlyPlayingFrame = frame;
        }

        private void UpdateAnimationFrame(INamedView nv)
        {
            // A frame view with no entities to show makes the whole model visible from the root
            // occurrence.
            if (nv.EntitiesToShowCount == 0)
            {
                this.renderer.ShowAll(this.CadProduct.RootOccurrence.Id);
            }
            else
            {
                this.RenderEntitiesToShowForView(nv);
            }
        }

        public void StopAnimation(bool complete)
        {
            // Only an interrupted playback fires CameraSettings, which refreshes the perspective
            // button in View_PropertyChanged.
            if (!complete)
            {
                this.MvcView.FirePropertyChanged("CameraSettings");
            }
        }

        public void UpdateAnimation(IEvaluatedAnimationFrame currentFrame, double timeIntoStep, IEvaluatedAnimationFrame nextFrame, bool isNewStep)
        {
            this.renderer.ChangingView = true;
            // Discrete state changes only when a step begins: visibility, coordinate systems
            // snapped to each PlacementTo, flashing and clipping planes.
            if (isNewStep)
            {
                // entity visibility
                if (currentFrame.EntitiesToHide.Count > 0)
                    this.renderer.ShowOrHideObjects(currentFrame.EntityIdsToHide, EHideShowMode.Immediate, false);
                // Entities are hidden immediately but shown progressively.
                if (currentFrame.EntitiesToShow.Count > 0)
                    this.renderer.ShowOrHideObjects(currentFrame.EntityIdsToShow, EHideShowMode.Progressive, true);

                // placement
                var toList = new List<int>();
                var toMatrixList = new List<Matrix4x4>();
                foreach (var nw in currentFrame.PlacementData)
                {
                    toList.Add(nw.Occurrence.Id);
                    toMatrixList.Add(nw.PlacementTo.CoordinateSystem);
                }
                // Coordinate systems are sent only when the frame has placement entries.
                if (toList.Count > 0)
                    this.renderer.SetCoordinateSystems(toList, toMatrixList);

                // flashing
                if (this.currentlyPlayingFrame.FlashingSet.Count > 0)
                    this.renderer.SetFlashing(this.currentlyPlayingFrame.FlashingSet.Select(x => x.Id).ToList(), false);
                // Flashing moves from the previously applied frame to this one, with old ids
                // switched off before new ones are switched on.
                foreach (var part in this.currentlyPlayingFrame.FlashingSet)
                    part.ViewFlashing = false;
                if (currentFrame.FlashingSet.Count > 0)
                    this.renderer.SetFlashing(currentFrame.FlashingSet.Select(x => x.Id).ToList(), true);
                foreach (var part in currentFrame.FlashingSet)
                    part.ViewFlashing = true;

                // crosssection
                this.renderer.SetClippingPlanes(currentFrame.ClippingPlanes.ToList());

                // This becomes the frame whose flashing is cleared at the next step.
                this.currentlyPlayingFrame = currentFrame;
            }

            // apply the current frame's parameters, interpolated if needed

            var cs1 = currentFrame.CameraSettings;
            // cs2 is null when there is no next frame. The camera then holds cs1 instead of
            // interpolating, and with neither camera it is left alone.
            var cs2 = nextFrame?.CameraSettings;

            // p is the fraction of the step that has elapsed: Time 2.0 and timeIntoStep 0.5 give
            // 0.25. A zero-length step uses 1, so it lands on the end state.
            var p = currentFrame.Time == 0.0 ? 1.0 : timeIntoStep / currentFrame.Time;

            // placement - continuous
            if (currentFrame.PlacementData != null)
            {
                var entityIds = new List<int>();
                var placementMatrixList = new List<Matrix4x4>();

                foreach (var data in currentFrame.PlacementData)
                {
                    entityIds.Add(data.Occurrence.Id);
                    // Placements are interpolated linearly from PlacementFrom to PlacementTo on
                    // every call, not only on new steps.
                    placementMatrixList.Add(Matrix4x4.LerpMatrix(data.PlacementFrom.Placement, data.PlacementTo.Placement, p));
                }
                this.renderer.SetPlacements(entityIds, placementMatrixList);
            }
            // Redraw is suspended only around the color updates.
            this.renderer.SuspendRedraw();

            // color - continuous
            if (currentFrame.ColorData != null && nextFrame?.ColorData != null)
            {
                // fade out all colors going away in this step
                foreach (var kv in currentFrame.ColorData)
                {
                    // A color present only in the current frame keeps its value and fades with
                    // strength 1 - p. A color present in both frames is interpolated at full
                    // strength. At p = 0.25, a fading color has strength 0.75.
                    var originalColor = kv.Value;
                    var newColor = nextFrame.ColorData.ContainsKey(kv.Key) ? nextFrame.ColorData[kv.Key] : null;
                    if (newColor == null)
                    {
                        kv.Key.ViewOverrideColor = originalColor;
                        this.renderer.RefreshViewColorWithStrength(kv.Key.Id, (float)(1.0 - p));
                    }
                    else
                    {
                        var col = Color4f.Interpolate(originalColor, newColor, p);
                        kv.Key.ViewOverrideColor = col;
                        this.renderer.RefreshViewColorWithStrength(kv.Key.Id, 1.0f);
                    }
                }
                // fade in any new colors in the frame ahead
                foreach (var kv in nextFrame.ColorData)
                {
                    // A color present only in the next frame is applied at strength p, reaching
                    // full strength as the step ends.
                    var newColor = kv.Value;
                    if (!currentFrame.ColorData.ContainsKey(kv.Key))
                    {
                        kv.Key.ViewOverrideColor = newColor;
                        this.renderer.RefreshViewColorWithStrength(kv.Key.Id, (float)p);
                    }
                }
            }
            this.renderer.ResumeRedraw();

            // camera - continuous
            if (cs1 != null && cs2 != null)
                this.renderer.FastSetCameraSettings(CameraSettings.LerpCameraSettings(cs1, cs2, p));
            else if (cs1 != null)
                this.renderer.FastSetCameraSettings(cs1);

            this.renderer.ChangingView = false;
        }
        #endregion

        #region ICameraSettingsFactory Members

        public ICameraSettings CreateCameraSettings()
        {
            // The renderer gets new camera settings objects from this factory; each call returns a
            // fresh CameraSettings.
            return new CameraSettings();
        }

        #endregion

        private Vector3d single_selection_euler_angles = new Vector3d(6, 7, 8);

        public WorldTransformValues GetSingleSelection()
        {
            WorldTransformValues retValues = new WorldTransformValues();
            // Values are filled in only when exactly one component occurrence is selected.
            // Otherwise a default WorldTransformValues is returned.
            if (this.selection.ComponentOccurrenceCount == 1)
            {
                var selection = new RichSelection(this.selection, this.CadProduct, this.CadScriptDocument);
                var occ = selection.GetComponentOccurrences().First();
                var storedMatrix = occ.GetFullyResolvedTransform();
                // While a placement widget move is being reported, the widget's matrix replaces
                // the renderer's stored placement for this occurrence.
                var placementMatrix = this.event_placement ?? this.renderer.GetPlacements(new List<int> { occ.Id })[0];
                // World values are computed from the placement multiplied by the occurrence's
                // fully resolved transform.
                retValues.PlacementTransformToWorldValues(placementMatrix.Multiply(storedMatrix));
            }
            return retValues;
        }

        public void SetSingleSelection(WorldTransformValues wtv)
        {
            if (this.selection.ComponentOccurrenceCount == 1)
            {
                var selection = new RichSelection(this.selection, this.CadProduct, this.CadScriptDocument);
                var occ = selection.GetComponentOccurrences().First();
                // Inverse of GetSingleSelection: with world W built from placement P and stored S,
                // multiplying W by the inverse of S in the same call order recovers P for the
                // renderer.
                var storedMatrix = occ.GetFullyResolvedTransform().Inverse();
                Matrix4x4 wtvTransform = wtv.getTransform();

                Console.WriteLine("******************************");
                Console.WriteLine("incoming wtv: " + wtv);
                Console.WriteLine("wtvTransform:" + wtvTransform);
                var candidatePlacement = wtvTransform.Multiply(storedMatrix);
                Console.WriteLine("CandidatePlacement: " + candidatePlacement);

                // The flag brackets SetPlacements, so HandlePlacementWidgetMoved does not notify
                // the view model about a placement it just supplied.
                this.dont_set_placement_vars = true;
                this.renderer.SetPlacements(new List<int> { occ.Id }, new List<Matrix4x4> { candidatePlacement });
                this.dont_set_placement_vars = false;
                Console.WriteLine("******************************");

                this.renderer.RedrawScene();
            }
        }

        public void SetRichTextStyleFont(string font)
        {
            // These setters pass the view model's style choices to the renderer unchanged. The
            // Handle…Changed methods further down carry renderer changes the other way.
            this.renderer.SetRichTextStyleFont(font);
        }

        public void SetRichTextStyleFontSize(string size)
        {
            this.renderer.SetRichTextStyleFontSize(size);
        }

        public void SetRichTextStyleColor(string color)
        {
            this.renderer.SetRichTextStyleColor(color);
        }

        public void SetRichTextStyleBold(bool bold)
        {
            this.renderer.SetRichTextStyleBold(bold);
        }

        public void SetRichTextStyleItalic(bool italic)
        {
            this.renderer.SetRichTextStyleItalic(italic);
        }

        public void SetRichTextStyleAlignment(string alignment)
        {
            this.renderer.SetRichTextStyleAlignment(alignment);
        }

        public void SetTextBoxStyleBoxType(string boxType)
        {
            this.renderer.SetTextBoxStyleBoxType(boxType);
        }

        public void SetTextBoxStyleLeaderLineType(string leaderLineType)
        {
            this.renderer.SetTextBoxStyleLeaderLineType(leaderLineType);
        }

        public void SetTextBoxStyleBorderWidth(string borderWidth)
        {
            this.renderer.SetTextBoxStyleBorderWidth(borderWidth);
        }

        public void SetTextBoxStyleBorderColor(string borderColor)
        {
            this.renderer.SetTextBoxStyleBorderColor(borderColor);
        }

        public void SetTextBoxStyleBackgroundColor(string backgroundColor)
        {
            this.renderer.SetTextBoxStyleBackgroundColor(backgroundColor);
        }

        public void HandlePlacementDirty(object sender, EventArgs e)
        {

        }

        private Matrix4x4 event_placement;

        public void HandlePlacementWidgetMoved(object sender, Core.Component.UI.Interfaces.DataObjects.MatrixEventArgs e)
        {
            // event_placement is non-null only during this call, so GetSingleSelection called from
            // PlacementPropertiesChanged sees the moved widget's matrix.
            this.event_placement = e.matrix;
            // Skipped while SetSingleSelection is writing the placement itself.
            if (!this.dont_set_placement_vars)
            {
                this.ViewModel.PlacementPropertiesChanged();

            }
            // Cleared after notification, so later GetSingleSelection calls read the renderer
            // again.
            this.event_placement = null;

        }


        public Vector3d GetSingleSelectionEulerAngles()
        {
            return this.single_selection_euler_angles;
        }

        public void SetSingleSelectionEulerAngles(Vector3d v)
        {
            this.single_selection_euler_angles = v;
        }

        public void HandleRichTextStyleFontChanged(object sender, RichTextStyleFontEventArgs e)
        {
            // The renderer reports the style of the text being edited, and it is forwarded so the
            // editor controls in the view model show it.
            this.ViewModel.RichTextStyleFontChanged(e.font);
        }

        public void HandleRichTextStyleFontSizeChanged(object sender, RichTextStyleFontSizeEventArgs e)
        {
            this.ViewModel.RichTextStyleFontSizeChanged(e.size);
        }

        public void HandleRichTextStyleColorChanged(object sender, RichTextStyleColorEventArgs e)
        {
            this.ViewModel.RichTextStyleColorChanged(e.color);
        }

        public void HandleRichTextStyleBoldChanged(object sender, RichTextStyleBoldEventArgs e)
        {
            this.ViewModel.RichTextStyleBoldChanged(e.bold);
        }

        public void HandleRichTextStyleItalicChanged(object sender, RichTextStyleItalicEventArgs e)
        {
            this.ViewModel.RichTextStyleItalicChanged(e.italic);
        }

        public void HandleRichTextStyleAlignmentChanged(object sender, RichTextStyleAlignmentEventArgs e)
        {
            this.ViewModel.RichTextStyleAlignmentChanged(e.alignment);
        }

        public void HandleTextBoxStyleBoxTypeChanged(object sender, TextBoxStyleBoxTypeEventArgs e)
        {
            this.ViewModel.TextBoxStyleBoxTypeChanged(e.boxType);
        }

        public void HandleTextBoxStyleLeaderLineTypeChanged(object sender, TextBoxStyleLeaderLineTypeEventArgs e)
        {
            this.ViewModel.TextBoxStyleLeaderLineTypeChanged(e.leaderLineType);
        }

        public void HandleTextBoxStyleBorderWidthChanged(object sender, TextBoxStyleBorderWidthEventArgs e)
        {
            this.ViewModel.TextBoxStyleBorderWidthChanged(e.borderWidth);
        }

        public void HandleTextBoxStyleBorderColorChanged(object sender, TextBoxStyleBorderColorEventArgs e)
        {
            this.ViewModel.TextBoxStyleBorderColorChanged(e.borderColor);
        }

        public void HandleTextBoxStyleBackgroundColorChanged(object sender, TextBoxStyleBackgroundColorEventArgs e)
        {
            this.ViewModel.TextBoxStyleBackgroundColorChanged(e.backgroundColor);
        }

        // alert views to changed selection

        void Selection_SelectionChanged(object sender, SelectionChangedEventArgs<ISelectedItem> e)
        {
            // Added items are highlighted in Added mode and removed items are returned to Hover
            // mode. Replace handles removal first, so an item in both lists ends in Added mode.
            switch (e.ChangeType)
            {
                case SelectionChangeType.Add:
                    this.HighlightSelection(e.AddedItems, EHighlightMode.Added);
                    break;
                case SelectionChangeType.Remove:
                    this.HighlightSelection(e.RemovedItems, EHighlightMode.Hover);
                    break;
                case SelectionChangeType.RemoveAll:
                    this.HighlightSelection(e.RemovedItems, EHighlightMode.Hover);
                    break;
                case SelectionChangeType.Replace:
                    this.HighlightSelection(e.RemovedItems, EHighlightMode.Hover);
                    this.HighlightSelection(e.AddedItems, EHighlightMode.Added);
                    break;
            }
            // After every change, including change types the switch does not list, the placement
            // fields, the arrow charm size text and the scene are refreshed.
            this.ViewModel.PlacementPropertiesChanged();
            this.OnChangedArrowCharmSelection();
            this.renderer.RedrawScene();
        }

        void HighlightSelection(IEnumerable<ISelectedItem> items, EHighlightMode mode)
        {
            // An empty set returns before the renderer's redraw is suspended.
            if (items.Count() == 0)
                return;

            // Bit mask of entity types that are skipped here. An item is highlighted only when its
            // type shares no bit with this mask.
            const EEntityType unhighlightedEntityTypes = (EEntityType)161861632;
            var entities = new List<int>();
            var faceOccurrences = new List<int>();
            foreach (var item in items)
            {
                var entityType = item.TypeOfEntity;
                if ((entityType & unhighlightedEntityTypes) == 0)
                {
                    // Face items become (occurrence id, face entity id) pairs, one per occurrence
                    // of the part with id ParentOccurrenceId. A part with occurrences 10 and 11
                    // and face 55 adds 10, 55, 11, 55.
                    if (item.HasFaceInfo)
                    {
                        // just use the path
                        foreach (var x in this.CadProduct.PartById(item.ParentOccurrenceId).Occurrences.Select(x => x.Id))
                        {
                            faceOccurrences.Add(x);
                            faceOccurrences.Add(item.EntityId);
                        }
                    }
                    else
                        entities.Add(item.EntityId);
                }
            }

            // Both highlight calls run under a single suspended redraw.
            this.renderer.SuspendRedraw();
            this.renderer.HighlightMultipleFaces(faceOccurrences, mode);
            this.renderer.HighlightSelectionMultipleObjects(entities, mode);
            this.renderer.ResumeRedraw();
        }

        public void DisableViewSelectionUpdate()
        {
            // Paired with EnableViewSelectionUpdate. Between the two calls, ViewSelection changes
            // no longer call Update.
            this.updateSelectionFromView = false;
        }

        public void EnableViewSelectionUpdate()
        {
            this.updateSelectionFromView = true;
        }

        public void StartAnnotation(Vector3d point)
        {
            // Nothing happens without a product and a root component for export, because the
            // annotation targets that component's fingerprint.
            if (this.CadProduct == null || this.CadProduct.RootComponentForExport == null) return;

            var direction = this.renderer.GetAnnotationPlaneDirection();
            var cameraUp = this.renderer.GetCameraUpVector();
            // Up is the camera up vector with its component along the plane direction removed,
            // then snapped to the dominant world axis with its sign: (0.2, -0.9, 0.1) becomes (0,
            // -1, 0). On a tie the X branch is not taken, so Y or Z wins.
            var up = cameraUp.Subtract(cameraUp.ProjectOnto(direction)).NormalizeInPlace();
            if (Math.Abs(up.X) > Math.Abs(up.Y) && Math.Abs(up.X) > Math.Abs(up.Z))
                up = new Vector3d(Math.Sign(up.X), 0, 0);
            else if (Math.Abs(up.Y) > Math.Abs(up.Z))
                up = new Vector3d(0, Math.Sign(up.Y), 0);
            else
                up = new Vector3d(0, 0, Math.Sign(up.Z));
            // height is three text heights and is used for both the text bounds width and the
            // outline width.
            var height = this.renderer.AnnotationTextHeight * 3;
            // The text starts half a text height along up and half of height against up ×
            // direction from the click point. With text height 0.01, that is 0.005 along up and
            // 0.015 against up × direction.
            var textLocation = point.ScaleAndAdd(up, this.renderer.AnnotationTextHeight / 2.0f).ScaleAndAddInPlace(up.Cross(direction), -height / 2.0f);
            var ann = new Annotation3d("myAnnot3d", this.CadProduct.RootComponentForExport.Fingerprint)
            {
                Font = this.AnnotationSettingsForFrame.Font,
                TextLocation = textLocation,
                LeaderLineEndLocation = point,
                TextColor = this.AnnotationSettingsForFrame.TextColor,
                FillColor = this.AnnotationSettingsForFrame.FillColor,
                BorderColor = this.AnnotationSettingsForFrame.BorderColor,
                TextBoundsWidth = height,
                OutlineWidth = height,
                HorizontalAlignment = this.AnnotationSettingsForFrame.HorizontalAlignment,
                VerticalAlignment = this.AnnotationSettingsForFrame.VerticalAlignment,
                AnnotationText = "",
                TextHeightInMeters = this.renderer.AnnotationTextHeight,
                AnnotationPlaneNormal = direction,
                AnnotationPlaneUpDirection = up
            };
            // The target occurrence is attached before the annotation is added to the script
            // document.
            this.CorrectAutomaticPlacementOfTextLocation(ann);

            // Adding the annotation names it, stores it as AddAnnotationsCmd arguments and marks
            // the project unsaved. The occurrence it produced is then selected and highlighted.
            this.HandleHandleAnnotation3DCompletedEvent(ann);
            selectedAnnotation3D = this.GetCadGdtOccurrenceListFromAnnotation3D(ann).FirstOrDefault();
            this.HandleHighlightSelectionEvent();
            this.HighlightSelection(this.selection, EHighlightMode.Added);
        }

        public void StartOverlayTextBox(OverlayTextBoxData data)
        {
            // The new box targets the root export component, gets a name generated with base
            // "Annotation", and copies every style, leader and text field from the renderer's
            // placement data.
            var tb = new OverlayTextBox(NameHelpers.GenerateNextName(CadProduct.OverlayTextBoxes.Select(x => x.PublishedName), "Annotation", true, '-'), this.CadProduct.RootComponentForExport.Fingerprint);
            tb.TextBoxBoxType = data.textBoxBoxType;
            tb.TextBoxLeaderLineType = data.textBoxLeaderLineType;
            tb.TextBoxBorderWidth = data.textBoxBorderWidth;
            tb.TextBoxBorderColor = data.textBoxBorderColor;
            tb.TextBoxBackgroundColor = data.textBoxBackgroundColor;
            tb.HasLeaderLine3dAnchorPoint = data.hasLeaderLine3dAnchorPoint;
            tb.LeaderLine3dAnchorPoint = data.leaderLine3dAnchorPoint;
            tb.LeaderLineEnd = data.end;
            tb.TextBoxWidth = data.width;
            tb.RichText = data.richText;
            var args = new AddOverlayTextBoxCmdArgs("AddOverlayTextBoxCmd") { OverlayTextBox = tb };
            this.CadScriptDocument.AddNewOverlayTextBox(args, CadProduct, new ProgressTracker());
        }

        void CorrectAutomaticPlacementOfTextLocation(OverlayTextBoxData overlayTextBoxData, ICadOverlayTextBoxOccurrence graphNode)
        {
            // Only when the renderer's occurrence maps back to script arguments are the fields
            // copied, that single action regenerated, and the project marked unsaved.
            var args = this.GetCommandRunningAssociatedWithCadOverlayTextBoxOccurrence(graphNode);
            if (args != null)
            {
                args.OverlayTextBox.TextBoxBoxType = overlayTextBoxData.textBoxBoxType;
                args.OverlayTextBox.TextBoxLeaderLineType = overlayTextBoxData.textBoxLeaderLineType;
                args.OverlayTextBox.TextBoxBorderWidth = overlayTextBoxData.textBoxBorderWidth;
                args.OverlayTextBox.TextBoxBorderColor = overlayTextBoxData.textBoxBorderColor;
                args.OverlayTextBox.TextBoxBackgroundColor = overlayTextBoxData.textBoxBackgroundColor;
                args.OverlayTextBox.HasLeaderLine3dAnchorPoint = overlayTextBoxData.hasLeaderLine3dAnchorPoint;
                args.OverlayTextBox.LeaderLine3dAnchorPoint = overlayTextBoxData.leaderLine3dAnchorPoint;
                args.OverlayTextBox.LeaderLineEnd = overlayTextBoxData.end;
                args.OverlayTextBox.TextBoxWidth = overlayTextBoxData.width;
                args.OverlayTextBox.RichText = overlayTextBoxData.richText;
                this.CadScriptDocument.RegenerateSingleArg(args.ActionId, new ProgressTracker());
                this.appCtrl.SetVariableInCommandContainer("IsProjectSaved", false);
            }
        }

        /// <summary>
        /// Start arrow charm placement in data.
        /// </summary>
        /// <param name="initial">Charm to add to the script model.</param>
        public void StartCharm(AbstractCharm initial)
        {
            // Add charm to script model.
            var args = new AddCharmCmdArgs(initial);
            // The charm is named after its own CharmName, made unique among the product's part
            // names.
            initial.Name = NameHelpers.GenerateNextName(CadProduct.Parts.Select(x => x.Name), initial.CharmName, true, '-');
            this.CadScriptDocument.AddNewCharm(args, this.CadProduct, new ProgressTracker());
            this.appCtrl.SetVariableInCommandContainer("IsProjectSaved", false);
        }

        void HandleAddArrowCharmCommand()
        {
            // Placement is interactive. When it is done, the renderer raises PlaceArrowCharmEvent,
            // which leads to StartCharm.
            renderer.StartArrowCharmPlacement();
        }

        void HandlePlaceArrowCharmEvent(object sender, Tuple<Vector3d, Vector3d> e)
        {
            // The two points from the renderer, together with the reversed camera view direction,
            // define the charm.
            this.StartCharm(new ArrowCharm(e.Item1, e.Item2, this.renderer.CameraSettings.ViewDirection.Scale(-1.0)));
        }

        void HandleSetArrowCharmSizeCommand()
        {
            double size;
            // Parsed with the current culture, unlike the invariant parse used for the box margin.
            if (!Double.TryParse(this.ViewModel.ArrowCharmSizeText, out size))
            {
                System.Windows.Forms.MessageBox.Show("Invalid floating point number", "Error");
                return;
            }
            // Every selected part created by an arrow charm command gets the new size, and each is
            // regenerated as its own action.
            foreach (var part in new RichSelection(this.selection, this.CadProduct, this.CadScriptDocument).GetComponents().OfType<ICadPart>())
            {
                if (this.CadScriptDocument.GetCommandArgByActionId(part.ActionId) is AddCharmCmdArgs args && args.Parameters is ArrowCharm charm)
                {
                    charm.Size = size;
                    this.CadScriptDocument.RegenerateSingleArg(args.ActionId, new ProgressTracker());
                }
            }
            this.renderer.RedrawScene();
        }

        void OnChangedArrowCharmSelection()
        {
            // Shows the common size of the selected arrow charms: empty when none is selected,
            // "..." when any differs from the first by more than a thousandth of it, otherwise the
            // first size. Sizes 2.0 and 2.001 differ by 0.001, which is within 0.002, so 2 is
            // shown.
            double? charmSize = null;
            foreach (var part in new RichSelection(this.selection, this.CadProduct, this.CadScriptDocument).GetComponents().OfType<ICadPart>())
            {
                if (this.CadScriptDocument.GetCommandArgByActionId(part.ActionId) is AddCharmCmdArgs args && args.Parameters is ArrowCharm charm)
                {
                    if (!charmSize.HasValue)
                        charmSize = charm.Size;
                    else if (Math.Abs(charm.Size - charmSize.Value) > charmSize.Value / 1000)
                    {
                        this.ViewModel.ArrowCharmSizeText = "...";
                        return;
                    }
                }
            }
            if (!charmSize.HasValue)
            {
                this.ViewModel.ArrowCharmSizeText = "";
                return;
            }
            this.ViewModel.ArrowCharmSizeText = charmSize.ToString();
        }

        void HandleAddOverlayTextBoxCommand()
        {
            // Starts interactive overlay placement. Completion arrives as
            // PlaceOverlayTextBoxEvent, which is handled by StartOverlayTextBox.
            renderer.StartOverlayTextBoxPlacement();
        }
    }
}
