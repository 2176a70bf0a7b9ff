/*
 * Wraps a browser-hosted 3D renderer behind the view interface the rest of the UI talks to. The
 * constructor picks an on-screen CefSharp browser or the shared external-process browser, and
 * Initialize must run next to build the IRenderer from it; in the on-screen case Initialize also
 * registers a callback object that page script uses to report picks, editor requests, annotation
 * layout and file drops. Most public members forward to that renderer and then request a redraw or
 * raise PropertyChanged so bound UI refreshes. Picks from the page are split by type and turned
 * into changes on the selection object supplied through SetSelectionObject, while highlight calls
 * go through two helpers that validate ids and log renderer error codes. Repaints can be deferred
 * with SuppressRepaint and ResumeRepaint, and the dirty flags for placement, box cross section and
 * view colour stay set until their Reset methods are called.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using CefSharp;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Component.Render.Implementation.Toolkits;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Browser = Selmevex.Core.Component.Render.Implementation.Toolkits.Browser;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls.Render
{
    /// Warning: RenderView is heavy weight code. RenderView has wide ranging direct access to other UI regions without abstractions.
    public partial class RenderView : ICoreRenderer, INotifyPropertyChanged, ITestBrowserExternalProcessRenderView
    {
        /// <summary>
        /// Builds the browser for the requested type but not the renderer; Initialize must be
        /// called afterwards, since nearly every other member dereferences the renderer field it
        /// sets. The keyboard and drag handlers are attached only to the on-screen browser, and any
        /// type other than the two handled ones throws.
        /// </summary>
        public
        RenderView(Browser.Type browserType, Grid gridControl, IKeyboardHandler keyHandler, IDragHandler dragHandler)
        {
            // Recorded so CheckThreadId can compare later calls against the thread that created
            // the view.
            createdThreadId = Thread.CurrentThread.ManagedThreadId;

            switch (browserType)
            {
                case Browser.Type.OnScreen:
                    // When the on-screen page finishes loading, OnLoadingStateChanged calls
                    // InitBrowser, which uses the renderer created in Initialize, so Initialize
                    // has to have run before the first load completes.
                    browser = new BrowserOnScreen(gridControl, false, 0);
                    ((BrowserOnScreen)browser).browser.LoadingStateChanged += OnLoadingStateChanged;
                    ((BrowserOnScreen)browser).browser.KeyboardHandler = keyHandler;
                    ((BrowserOnScreen)browser).browser.DragHandler = dragHandler;
                    break;
                // In this mode the view registers itself with the test manager first and then
                // takes the shared singleton browser; the manager can later swap it through
                // BrowserExternalProcessReplaceInstance.
                case Browser.Type.ExternalProcess:
                    TestBrowserExternalProcessManager.SetTestBrowserExternalProcessRenderView(this);
                    browser = BrowserExternalProcess.Instance;
                    break;
                default:
                    // Enum values outside the two handled ones, for example an int cast to
                    // Browser.Type, fail here rather than leaving browser null.
                    throw new Exception("Browser type " + browserType.ToString() + " not supported");
            }

            // The timer is only wired here; once started it ticks after 350 ms and its handler
            // stops it, so each start yields a single tick.
            manipulateTimer.Tick += ManipulateTimerHandler;
            manipulateTimer.Interval = 350;//ms
        }

        /// <summary>
        /// LoadingStateChanged is raised when a load starts and when it ends; only the end
        /// (IsLoading false) initialises the page-side renderer, so InitBrowser runs once per
        /// completed load, reloads included.
        /// </summary>
        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
            if (args.IsLoading == false)
            {
                InitBrowser();
            }
        }

        /// <summary>
        /// The strip stored here is what ShowContextMenu displays and what the page-driven pick
        /// handler closes before handling a pick, so it should be set before page picks arrive.
        /// </summary>
        public void SetContextMenu(System.Windows.Forms.ContextMenuStrip contextMenu)
        {
            ContextMenu = contextMenu;
        }

        #region Render View Interface Members

        /// <summary>
        /// Placement changes reported while ChangingView is true are ignored entirely, so neither
        /// the flag nor PlacementDirty is set during a view change. The flag stays true until
        /// ResetPlacementDirtyFlag.
        /// </summary>
        private void HandlePlacementDirty(object sender, EventArgs e)
        {
            if (changingView) { return; }
            isPlacementDirty = true;
            PlacementDirty?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Unlike the placement handler this does not check ChangingView, so box cross-section
        /// changes are flagged even during a view change; the flag stays set until
        /// ResetBoxCrossSectionDirtyFlag.
        /// </summary>
        private void HandleBoxCrossSectionDirty(object sender, EventArgs e)
        {
            isBoxCrossSectionDirty = true;
            BoxCrossSectionDirty?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Skipped while a view change is in progress; otherwise marks the flag, asks the renderer
        /// to repaint through SetDirty, and then notifies ViewColorDirty listeners.
        /// </summary>
        public void FireViewColorDirty()
        {
            if (changingView) { return; }
            isViewColorDirty = true;
            SetDirty();
            ViewColorDirty?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Refresh a faces's coloring with specific color strength value
        /// </summary>
        /// <param name="occurrenceId"></param>
        /// <param name="strength"></param>
        public void RefreshViewColorWithStrength(int occurrenceId, float strength)
        {
            // The current document is fetched from the render toolkit on every call, so this needs
            // Initialize to have stored the toolkit.
            renderer.RefreshViewColorWithStrength(renderToolkit.GetDocument(), occurrenceId, strength);
        }

        /// <summary>
        /// Marks the renderer dirty immediately, bypassing the SuppressRepaint deferral that
        /// RedrawScene honours.
        /// </summary>
        public void SetDirty()
        {
            renderer.Dirty();
        }

        /// <summary>
        /// The renderer fills the list allocated here, so every call returns a new list that no
        /// other caller shares.
        /// </summary>
        public List<int> GetVisibleOccurrenceIds()
        {
            List<int> visibleOccurrenceIds = new List<int>();
            renderer.GetVisibleOccurrenceIds(visibleOccurrenceIds);
            return visibleOccurrenceIds;
        }

        /// <summary>
        /// Forwards every setting to the renderer's capture preparation; the forwarded call passes
        /// pmiInFront before pointFont, the reverse of the order declared here.
        /// </summary>
        public void PrepareSceneGraphStateAfterImageCapture(bool restoreToDefaultColors,
            int width,
            int height,
            ERenderMode screenMode,
            System.Drawing.Color backgroundColor,
            System.Drawing.Color crossSectionCapColor,
            RenderMode renderModeOverride = RenderMode.Undefined,
            ReducedPointFont pointFont = ReducedPointFont.Off,
            bool pmiInFront = false,
            bool removeUndesiredIllustrationLines = false)
        {
            renderer.PrepareSceneGraphStateForImageCapture(restoreToDefaultColors, width, height, screenMode, backgroundColor, crossSectionCapColor, renderModeOverride, pmiInFront, pointFont, removeUndesiredIllustrationLines);
        }

        public void RestoreSceneGraphStateAfterImageCapture()
        {
            renderer.RestoreSceneGraphStateAfterImageCapture();
        }

        /// <summary>
        /// Returns the ids of selected occurrences, leaving out the product's root occurrence; a
        /// selection of the root, 14 and 22 yields [14, 22]. Product is read through the render
        /// toolkit's current document.
        /// </summary>
        private int[] GetSelectedOccurrenceIds()
        {
            return selection.GetFilteredItems(EntityType.Occurrence)
                .Where(item => item.EntityId != Product.RootOccurrence.Id)
                .Select(item => item.EntityId)
                .ToArray();
        }

        /// <summary>
        /// The style setters below pass the raw strings and flags straight to the renderer without
        /// parsing or validation; the Fire...Changed methods further down raise the matching events
        /// instead.
        /// </summary>
        public void SetRichTextStyleFont(string font)
        {
            renderer.SetRichTextStyleFont(font);
        }

        public void SetRichTextStyleFontSize(string size)
        {
            renderer.SetRichTextStyleFontSize(size);
        }

        public void SetRichTextStyleColor(string color)
        {
            renderer.SetRichTextStyleColor(color);
        }

        public void SetRichTextStyleBold(bool bold)
        {
            renderer.SetRichTextStyleBold(bold);
        }

        public void SetRichTextStyleItalic(bool italic)
        {
            renderer.SetRichTextStyleItalic(italic);
        }

        public void SetRichTextStyleAlignment(string alignment)
        {
            renderer.SetRichTextStyleAlignment(alignment);
        }

        public void SetTextBoxStyleBoxType(string boxType)
        {
            renderer.SetTextBoxStyleBoxType(boxType);
        }

        public void SetTextBoxStyleLeaderLineType(string leaderLineType)
        {
            renderer.SetTextBoxStyleLeaderLineType(leaderLineType);
        }

        public void SetTextBoxStyleBorderWidth(string borderWidth)
        {
            renderer.SetTextBoxStyleBorderWidth(borderWidth);
        }

        public void SetTextBoxStyleBorderColor(string borderColor)
        {
            renderer.SetTextBoxStyleBorderColor(borderColor);
        }

        public void SetTextBoxStyleBackgroundColor(string backgroundColor)
        {
            renderer.SetTextBoxStyleBackgroundColor(backgroundColor);
        }

        /// <summary>
        /// Each Fire method raises its event directly without a null check, so a subscriber must be
        /// attached before it is called; the argument is wrapped in the event-args type of the same
        /// name.
        /// </summary>
        public void FirePlacementWidgetMoved(Matrix4x4 matrix)
        {
            PlacementWidgetMoved(this, new MatrixEventArgs(matrix));
        }

        public void FireRichTextStyleFontChanged(string font)
        {
            RichTextStyleFontChanged(this, new RichTextStyleFontEventArgs(font));
        }

        public void FireRichTextStyleFontSizeChanged(string size)
        {
            RichTextStyleFontSizeChanged(this, new RichTextStyleFontSizeEventArgs(size));
        }

        public void FireRichTextStyleColorChanged(string color)
        {
            RichTextStyleColorChanged(this, new RichTextStyleColorEventArgs(color));
        }

        public void FireRichTextStyleBoldChanged(bool bold)
        {
            RichTextStyleBoldChanged(this, new RichTextStyleBoldEventArgs(bold));
        }

        public void FireRichTextStyleItalicChanged(bool italic)
        {
            RichTextStyleItalicChanged(this, new RichTextStyleItalicEventArgs(italic));
        }

        public void FireRichTextStyleAlignmentChanged(string alignment)
        {
            RichTextStyleAlignmentChanged(this, new RichTextStyleAlignmentEventArgs(alignment));
        }

        public void FireTextBoxStyleBoxTypeChanged(string boxType)
        {
            TextBoxStyleBoxTypeChanged(this, new TextBoxStyleBoxTypeEventArgs(boxType));
        }

        public void FireTextBoxStyleLeaderLineTypeChanged(string leaderLineType)
        {
            TextBoxStyleLeaderLineTypeChanged(this, new TextBoxStyleLeaderLineTypeEventArgs(leaderLineType));
        }

        public void FireTextBoxStyleBorderWidthChanged(string borderWidth)
        {
            TextBoxStyleBorderWidthChanged(this, new TextBoxStyleBorderWidthEventArgs(borderWidth));
        }

        public void FireTextBoxStyleBorderColorChanged(string borderColor)
        {
            TextBoxStyleBorderColorChanged(this, new TextBoxStyleBorderColorEventArgs(borderColor));
        }

        public void FireTextBoxStyleBackgroundColorChanged(string backgroundColor)
        {
            TextBoxStyleBackgroundColorChanged(this, new TextBoxStyleBackgroundColorEventArgs(backgroundColor));
        }

        /// <summary>
        /// After the renderer moves the camera, CameraSettings listeners are notified so bound
        /// camera state is read again.
        /// </summary>
        public void SetCameraToPlacementAxis(int axis, bool negate)
        {
            renderer.SetCameraToPlacementAxis(axis, negate);
            FirePropertyChanged("CameraSettings");
        }

        /// <summary>
        /// Clears the selection before forwarding the double click, then raises PropertyChanged for
        /// EnableCrossSectionTool so bound cross-section controls reread their state; the
        /// renderer's integer result is returned unchanged.
        /// </summary>
        public int SetDoubleClick(int x, int y, bool negate)
        {
            selection.Clear();
            int result = renderer.SetDoubleClick(x, y, negate);
            FirePropertyChanged("EnableCrossSectionTool");
            return result;
        }

        public Vector3d GetCameraUpVector()
        {
            return renderer.GetCameraUpVector();
        }

        public Vector3d GetAnnotationPlaneDirection()
        {
            return renderer.GetAnnotationPlaneDirection();
        }

        /// <summary>
        /// Returns whatever the renderer reports as the annotation start occurrence id.
        /// </summary>
        public int GetAnnotationOccurrenceId()
        {
            return renderer.GetAnnotationStartOccurrenceId();
        }

        /// <summary>
        /// Reports the public ControlKeyDown field, which is separate from the controlKey value
        /// behind the ControlKey property; multi-select picking also reads ControlKeyDown.
        /// </summary>
        public bool GetControlKeyDown()
        {
            return ControlKeyDown;
        }

        public bool EditAnnotationMode { get; set; } = false;

        public bool EditPlacementMode
        {
            get { return editPlacementMode; }
            set { editPlacementMode = value; }
        }

        public bool EditClippingPlanePlacementMode
        {
            get { return editClippingPlanePlacementMode; }
            set { editClippingPlanePlacementMode = value; }
        }

        /// <summary>
        /// Setting false raises ViewChanged with null sender and args whenever there is a
        /// subscriber, even if the value was already false; while true, placement and view-colour
        /// dirty notifications are suppressed.
        /// </summary>
        public bool ChangingView
        {
            get { return changingView; }
            set
            {
                changingView = value;
                if (!changingView && ViewChanged != null)
                {
                    ViewChanged(null, null);
                }
            }
        }

        public bool ControlKey
        {
            set
            {
                controlKey = value;
            }
            get { return controlKey; }
        }

        public float HotkeyOpacity
        {
            set
            {
                hotkeyOpacity = value;
            }
            get { return hotkeyOpacity; }
        }

        /// <summary>
        /// The three Reset methods only clear their flags; they raise no events and do not touch
        /// the renderer.
        /// </summary>
        public void ResetPlacementDirtyFlag()
        {
            isPlacementDirty = false;
        }

        public void ResetBoxCrossSectionDirtyFlag()
        {
            isBoxCrossSectionDirty = false;
        }

        public void ResetViewColorDirtyFlag()
        {
            isViewColorDirty = false;
        }

        public ICadGdtOccurrence GetGdtOccurrenceById(int gdtOccurrenceId)
        {
            return renderer.GetGdtOccurrenceById(gdtOccurrenceId);
        }

        ////////////////////////////////////////////////////////////////////
        public bool Initialize(IRenderToolkit inRenderToolkit, ITreeObjectProvider inTreeObjectProvider)
        {
            // Must run on the creating thread; CheckThreadId only breaks into the debugger on a
            // mismatch and does not stop the call. Returns false when the toolkit is null or no
            // render target can be built, and true once the renderer is wired.
            CheckThreadId();
            renderToolkit = inRenderToolkit;

            if (renderToolkit != null)
            {
                // The factory builds the renderer around whichever browser the constructor chose,
                // so the browser type decides what kind of render target results.
                renderer = new RenderTargetFactory().ExecuteTool(browser);

                //Temporarily moved this here from the application
                CefSharpSettings.WcfEnabled = true;

                // Event wiring and the toolkit's RenderTarget assignment happen only for a
                // non-null renderer; a null one is logged as fatal and Initialize returns false.
                // The WCF setting just above is needed by the synchronous (isAsync false) object
                // registration further down.
                if (renderer != null)
                {
                    renderer.PlacementDirty += HandlePlacementDirty;
                    renderer.BoxCrossSectionDirty += HandleBoxCrossSectionDirty;
                    renderToolkit.RenderTarget = renderer;
                    renderer.AddedAnnotation += renderScene_AddedAnnotation;
                    renderer.AddedOverlayTextBox += renderScene_AddedOverlayTextBox;

                    // Only the on-screen browser gets the page callback object; the
                    // external-process path skips this block.
                    if (browser.BrowserType == Browser.Type.OnScreen)
                    {
                        //Test scripts may require the following line in some cases.
                        ((BrowserOnScreen)browser).browser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                        // Every callback is subscribed before the object is registered under the
                        // name renderView, so script calls that arrive after registration already
                        // find their handlers. Legacy binding lets the page reach the object
                        // without binding it explicitly first.
                        RenderViewCallback renderViewCallback = new RenderViewCallback(this);
                        renderViewCallback.ShowContextMenuRequest += ShowContextMenu;
                        renderViewCallback.ShowRichTextStyleEditorRequest += ShowRichTextStyleEditor;
                        renderViewCallback.HideRichTextStyleEditorRequest += HideRichTextStyleEditor;
                        renderViewCallback.ShowTextBoxStyleEditorRequest += ShowTextBoxStyleEditor;
                        renderViewCallback.HideTextBoxStyleEditorRequest += HideTextBoxStyleEditor;
                        renderViewCallback.HandlePickRequest += HandlePick;
                        renderViewCallback.HandleFirePropertyChangedRequest += HandleFirePropertyChanged;
                        renderViewCallback.HandleInitAnnotation3dEditDataRequest += HandleInitAnnotation3dEditData;
                        renderViewCallback.HandleBuildAnnotation3dRequest += HandleBuildAnnotation3d;
                        renderViewCallback.HandleAddAnnotation3dRequest += HandleAddAnnotation3d;
                        renderViewCallback.HandlePlaceOverlayTextBoxRequest += HandlePlaceOverlayTextBox;
                        renderViewCallback.HandleBuildOverlayTextBoxRequest += HandleBuildOverlayTextBox;
                        renderViewCallback.HandlePlaceCharm += HandlePlaceCharm;
                        renderViewCallback.HandleFileDropRequest += HandleFileDrop;
                        renderViewCallback.HandleFireAddedOverlayTextBox += FireAddedOverlayTextBox;
                        ((BrowserOnScreen)browser).browser.JavascriptObjectRepository.Register("renderView", renderViewCallback, false, BindingOptions.DefaultBinder);
                    }
                    return true;
                }
                else
                {
                    Selmevex.Core.Framework.Logging.Documents.LoggingDocument.Instance.Log(Framework.Logging.LoggingLevel.Fatal, "fatal", "Could not create render target.");
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the GDT occurrence, finds its annotation through the renderer's recipe, and
        /// raises EditAnnotation3DEvent with both; the event is raised directly, so a subscriber
        /// must exist.
        /// </summary>
        public void HandleInitAnnotation3dEditData(object sender, int occurrenceId)
        {
            ICadGdtOccurrence occurrence = renderer.GetGdtOccurrenceById(occurrenceId);
            IAnnotation3d annotation3d = renderer.Recipe().FindAnnotation3DFromGdtNode(occurrence);
            EditAnnotation3DEvent(this, new Tuple<IAnnotation3d, ICadGdtOccurrence>(annotation3d, occurrence));
        }

        /// <summary>
        /// The page sends layout as a flat array of doubles, decoded by JsNumberArrayReader; the
        /// decoded occurrenceId selects the GDT occurrence whose annotation receives the new layout
        /// before listeners are told to edit it.
        /// </summary>
        public void HandleBuildAnnotation3d(object sender, double[] data)
        {
            Annotation3dLayoutData layoutData = new SceneGraphRenderer.JsNumberArrayReader(data).ReadAnnotation3dLayoutData();
            ICadGdtOccurrence occurrence = renderer.GetGdtOccurrenceById(layoutData.occurrenceId);
            IAnnotation3d annotation3d = renderer.Recipe().FindAnnotation3DFromGdtNode(occurrence);
            annotation3d.LayoutData = layoutData;
            EditAnnotation3DEvent(this, new Tuple<IAnnotation3d, ICadGdtOccurrence>(annotation3d, occurrence));
            // Set back to true after each build request has been applied and announced.
            CanHandleBuildAnnotation3d = true;
        }

        /// <summary>
        /// The whole array is read as one Vector3d, the position passed to AddAnnotation3DEvent
        /// subscribers.
        /// </summary>
        public void HandleAddAnnotation3d(object sender, double[] data)
        {
            Vector3d position = new SceneGraphRenderer.JsNumberArrayReader(data).ReadVector3d();
            AddAnnotation3DEvent(this, position);
        }

        /// <summary>
        /// The decoded layout is passed on as is; unlike the build handler no occurrence lookup is
        /// done.
        /// </summary>
        public void HandlePlaceOverlayTextBox(object sender, double[] data)
        {
            OverlayTextBoxData onScreenLayoutData = new SceneGraphRenderer.JsNumberArrayReader(data).ReadOverlayTextBoxData();
            PlaceOverlayTextBoxEvent(this, onScreenLayoutData);
        }

        public void HandleBuildOverlayTextBox(object sender, double[] data)
        {
            OverlayTextBoxData layoutData = new SceneGraphRenderer.JsNumberArrayReader(data).ReadOverlayTextBoxData();
            ICadOverlayTextBoxOccurrence occurrence = renderer.GetOverlayTextBoxOccurrenceById(layoutData.occurrenceId);
            BuildOverlayTextBoxEvent(this, new Tuple<OverlayTextBoxData, ICadOverlayTextBoxOccurrence>(layoutData, occurrence));
        }

        /// <summary>
        /// The tuple's first item is built from data.to and the second from data.from, so
        /// subscribers receive (to, from) in that order.
        /// </summary>
        public void HandlePlaceCharm(object sender, PlaceCharmData data)
        {
            PlaceArrowCharmEvent(this, new Tuple<Vector3d, Vector3d>(new Vector3d(data.to), new Vector3d(data.from)));
        }

        /// <summary>
        /// Shows the stored ContextMenu at the page coordinates given by the callback.
        /// </summary>
        private void ShowContextMenu(object sender, ContextMenuLocation location)
        {
            browser.ShowContextMenu(ContextMenu, location.x, location.y);
        }

        /// <summary>
        /// Page coordinates and the device pixel ratio are converted by the browser into a screen
        /// point for the editor; focus is handed back to the renderer afterwards, as in the other
        /// show and hide handlers.
        /// </summary>
        private void ShowRichTextStyleEditor(object sender, RichTextStyleEditorLocation location)
        {
            var p = browser.GetScreenCoordinate(location.x, location.y, location.devicePixelRatio);
            ShowRichTextStyleEditorEvent(this, p);
            renderer.FocusRenderer();
        }

        private void HideRichTextStyleEditor(object sender, EventArgs e)
        {
            HideRichTextStyleEditorEvent(this, null);
            renderer.FocusRenderer();
        }

        private void ShowTextBoxStyleEditor(object sender, TextBoxStyleEditorLocation location)
        {
            var p = browser.GetScreenCoordinate(location.x, location.y, location.devicePixelRatio);
            ShowTextBoxStyleEditorEvent(this, p);
            renderer.FocusRenderer();
        }

        private void HideTextBoxStyleEditor(object sender, EventArgs e)
        {
            HideTextBoxStyleEditorEvent(this, null);
            renderer.FocusRenderer();
        }

        private void FireAddedOverlayTextBox(object sender, EventArgs e)
        {
            renderer.FireAddedOverlayTextBox();
        }

        /// <summary>
        /// Closes any open context menu before the pick changes the selection, then passes the
        /// decoded pick results and mouse button to the public HandlePick.
        /// </summary>
        private void HandlePick(object sender, HandlePickData handlePickData)
        {
            ContextMenu.Close();
            HandlePick(handlePickData.outputArgs, handlePickData.mouseButtons);
        }

        /// <summary>
        /// Re-raised with null sender and args, so listeners cannot tell which view the drop came
        /// from.
        /// </summary>
        private void HandleFileDrop(object sender, EventArgs e)
        {
            FileDropEvent?.Invoke(null, null);
        }

        private void HandleFirePropertyChanged(object sender, string propertyName)
        {
            FirePropertyChanged(propertyName);
        }

        /// <summary>
        /// Renderer annotation notifications are forwarded as this view's own events, again with
        /// null sender and args.
        /// </summary>
        private void renderScene_AddedAnnotation(object sender, EventArgs e)
        {
            if (AddedAnnotation != null)
            {
                AddedAnnotation(null, null);
            }
        }

        private void renderScene_AddedOverlayTextBox(object sender, EventArgs e)
        {
            if (AddedOverlayTextBox != null)
            {
                AddedOverlayTextBox(null, null);
            }
        }

        //--Rendering--//
        public void SetPlacementWidgetSize(int sizeInPercent)
        {
            // Each colour or size setter here updates the renderer and then goes through
            // RedrawScene, so the repaint is deferred while SuppressRepaint is in effect.
            renderer.SetPlacementWidgetSize(sizeInPercent);
            RedrawScene();
        }

        public void SetBackgroundGradientTopColor(System.Drawing.Color color)
        {
            renderer.SetBackgroundGradientTopColor(color);
            RedrawScene();
        }

        public void SetBackgroundGradientBottomColor(System.Drawing.Color color)
        {
            renderer.SetBackgroundGradientBottomColor(color);
            RedrawScene();
        }

        public void SetSelectionColor(System.Drawing.Color color)
        {
            renderer.SetSelectionColor(color);
            RedrawScene();
        }

        public void SetCrossSectionCapColor(System.Drawing.Color color)
        {
            renderer.SetCrossSectionCapColor(color);
            RedrawScene();
        }

        public void SetQueryColor(System.Drawing.Color color)
        {
            renderer.SetQueryColor(color);
            RedrawScene();
        }

        /// <summary>
        /// Allows external set/get of RenderSettings in the scene
        /// </summary>
        public RenderSettings RenderSettings
        {
            // Without a renderer, returns default settings with Wireframe and Transparent forced
            // off; with one, returns the renderer's own settings.
            get
            {
                RenderSettings rs = new RenderSettings();
                if (renderer != null)
                {
                    rs = renderer.GetRenderSettings();
                }
                else
                {
                    rs.Wireframe = false;
                    rs.Transparent = false;
                }
                return rs;
            }
            // Applies only when Equals reports a difference, so assigning equal settings triggers
            // no redraw or notification; unlike the getter this requires a renderer.
            set
            {
                if (!renderer.GetRenderSettings().Equals(value))
                {
                    renderer.SetRenderSettings(value);
                    RedrawScene();
                    FirePropertyChanged("RenderSettings");
                }
            }
        }

        /// <summary>
        /// Same compare-then-apply rule as RenderSettings: setting the current mode is a no-op, and
        /// a change redraws and notifies.
        /// </summary>
        public RenderMode RenderMode
        {
            get { return renderer.GetRenderMode(); }
            set
            {
                if (renderer.GetRenderMode() != value)
                {
                    renderer.SetRenderMode(value);
                    RedrawScene();
                    FirePropertyChanged("RenderMode");
                }
            }
        }

        public void SetAxisLabel(string compassAxisLabel, int axisId)
        {
            // The label is converted through TextGenerator.AxisCoordinateText and the renderer
            // receives both the converted and the original text along with the axis id.
            string axisLabel = Framework.Primitives.TextGeneration.TextGenerator.AxisCoordinateText(compassAxisLabel);
            renderer.CompassAxisLabel(axisLabel, compassAxisLabel, axisId);
            RedrawScene();
        }

        public void SetAssociationColor(System.Drawing.Color color)
        {
            renderer.SetAssociationColor(color);
            RedrawScene();
        }

        /// <summary>
        /// On change, also sets CameraMode (which writes a trace line) and the renderer's default
        /// mode before notifying; assigning the same value does nothing, so CameraMode is not reset
        /// to the default then.
        /// </summary>
        public ERenderManipulatorMode DefaultCameraMode
        {
            set
            {
                if (defaultCameraMode != value)
                {
                    defaultCameraMode = value;
                    CameraMode = value;
                    renderer.SetDefaultCameraMode(value);
                    FirePropertyChanged("DefaultCameraMode");
                }
            }
            get { return defaultCameraMode; }
        }

        /// <summary>
        /// No state changes here; the request reaches listeners solely through PropertyChanged with
        /// this name, and the same holds for ShowOpacityTool.
        /// </summary>
        public void ShowColorTool()
        {
            FirePropertyChanged("ShowColorTool");
        }

        public void ShowOpacityTool()
        {
            FirePropertyChanged("ShowOpacityTool");
        }

        public void IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(bool includeBodyOccurrencesWithPartOccurrences)
        {
            renderer.IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(includeBodyOccurrencesWithPartOccurrences);
        }

        /// <summary>
        /// Raised with this view as sender; many setters and the page callback route through here
        /// to notify bindings.
        /// </summary>
        public void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Render View Interface Members

        #region Render View Members
        public IRenderer Renderer
        {
            get { return renderer; }
        }

        /// <summary>
        /// Compares the current managed thread with the creating one; a mismatch prints a warning
        /// and calls Debugger.Break, and execution otherwise continues.
        /// </summary>
        private void CheckThreadId()
        {
            if (createdThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                Console.WriteLine("WARNING: CheckThreadId() - createdThreadId != Thread.CurrentThread.ManagedThreadId");
                System.Diagnostics.Debugger.Break();
            }
        }

        /// <summary>
        /// cameraMode is the active mode and defaultCameraMode the configured fallback; both start
        /// at Navigation.
        /// </summary>
        private ERenderManipulatorMode cameraMode = ERenderManipulatorMode.Navigation;
        private ERenderManipulatorMode defaultCameraMode = ERenderManipulatorMode.Navigation;
        private readonly int createdThreadId;
        /// <summary>
        /// Null until Initialize succeeds; most members dereference it without checking.
        /// </summary>
        private IRenderer renderer = null;
        private IRenderToolkit renderToolkit = null;
        /// <summary>
        /// Null until SetSelectionObject; pick handling, zooming, clipping toggles and
        /// query-highlight clearing all read it.
        /// </summary>
        private Selmevex.Core.Framework.Utility.IBasicSelection selection = null;

        public Browser browser = null;//We could make this private with a redirect method, but we are going to be adding lots of functions to Browser, what's the point?

        public System.Windows.Forms.ContextMenuStrip ContextMenu = null;

        /// <summary>
        /// disableRepaint and repaintNeeded together implement deferred redraws: RedrawScene sets
        /// repaintNeeded instead of repainting while disableRepaint is true.
        /// </summary>
        private bool disableRepaint;
        private bool editPlacementMode;
        private bool editClippingPlanePlacementMode;
        private bool repaintNeeded;
        private bool changingView;

        private bool enableCrossSectionTool;
        private bool enablePlacementWidgets;
        /// <summary>
        /// These three dirty flags are set by the renderer and colour handlers above and cleared
        /// only by the matching Reset methods.
        /// </summary>
        private bool isPlacementDirty;
        private bool isBoxCrossSectionDirty;
        private bool isViewColorDirty;

        private bool controlKey;
        private float hotkeyOpacity;
        /// <summary>
        /// Being a public field, it can be set by any holder of the view; picking treats true as
        /// multi-select, toggling items instead of replacing the selection.
        /// </summary>
        public bool ControlKeyDown = false;

        public bool CanHandleBuildAnnotation3d = true;

        /// <summary>
        /// Static, so every RenderView instance reports the same ViewId.
        /// </summary>
        private static readonly SelmevexViewId viewId = new SelmevexViewId(new Guid("0618C985-3FFB-4f06-B0B6-C0B4C88E0516"), "3D View");

        private enum MouseModes : int
        {
            Normal,
            Manipulator
        };

        /// <summary>
        /// Dictionary of Occurrence Id to Highlight Mode, which tracks the state of objects
        /// that are highlighted as different query status types
        /// </summary>
        private readonly Dictionary<int, EHighlightMode> queryHighlightMap =
            new Dictionary<int, EHighlightMode>(4000);

        /// <summary>
        /// A Windows Forms timer, so Tick is raised on the thread running the message loop, where
        /// the handler touches the renderer.
        /// </summary>
        private readonly System.Windows.Forms.Timer manipulateTimer = new System.Windows.Forms.Timer();

        public event EventHandler<EventArgs> AddedAnnotation;
        public event EventHandler<EventArgs> AddedOverlayTextBox;
        public event EventHandler<EntityVisibilityChangedEventArgs> EntityVisibilityChanged;
        public event EventHandler<EventArgs> ViewColorDirty;
        public event EventHandler<EventArgs> ViewChanged;
        public event EventHandler<EventArgs> PlacementDirty;
        public event EventHandler<EventArgs> BoxCrossSectionDirty;
        public event EventHandler<MatrixEventArgs> PlacementWidgetMoved;
        public event EventHandler<RichTextStyleFontEventArgs> RichTextStyleFontChanged;
        public event EventHandler<RichTextStyleFontSizeEventArgs> RichTextStyleFontSizeChanged;
        public event EventHandler<RichTextStyleColorEventArgs> RichTextStyleColorChanged;
        public event EventHandler<RichTextStyleBoldEventArgs> RichTextStyleBoldChanged;
        public event EventHandler<RichTextStyleItalicEventArgs> RichTextStyleItalicChanged;
        public event EventHandler<RichTextStyleAlignmentEventArgs> RichTextStyleAlignmentChanged;
        public event EventHandler<TextBoxStyleBoxTypeEventArgs> TextBoxStyleBoxTypeChanged;
        public event EventHandler<TextBoxStyleLeaderLineTypeEventArgs> TextBoxStyleLeaderLineTypeChanged;
        public event EventHandler<TextBoxStyleBorderWidthEventArgs> TextBoxStyleBorderWidthChanged;
        public event EventHandler<TextBoxStyleBorderColorEventArgs> TextBoxStyleBorderColorChanged;
        public event EventHandler<TextBoxStyleBackgroundColorEventArgs> TextBoxStyleBackgroundColorChanged;
        public event EventHandler<EventArgs> SnapAnnotationToCameraPlaneEvent;
        public event EventHandler<EventArgs> SnapAnnotationToModelPlaneEvent;
        public event EventHandler<EventArgs> RefreshViewOverrideColors;
        public event EventHandler<Vector3d> AddAnnotation3DEvent;
        public event EventHandler<Tuple<IAnnotation3d, ICadGdtOccurrence>> EditAnnotation3DEvent;
        public event EventHandler<OverlayTextBoxData> PlaceOverlayTextBoxEvent;
        public event EventHandler<Tuple<OverlayTextBoxData, ICadOverlayTextBoxOccurrence>> BuildOverlayTextBoxEvent;
        public event EventHandler<Tuple<Vector3d, Vector3d>> PlaceArrowCharmEvent;
        public event EventHandler FileDropEvent;
        public event EventHandler<Tuple<int, int>> ShowRichTextStyleEditorEvent;
        public event EventHandler HideRichTextStyleEditorEvent;
        public event EventHandler<Tuple<int, int>> ShowTextBoxStyleEditorEvent;
        public event EventHandler HideTextBoxStyleEditorEvent;

        /// <summary>
        /// Public setter with a private getter: callers supply the highlight routine, and
        /// RealignCoordinateSystem invokes it, so it must be set before that call.
        /// </summary>
        public System.Action<IBasicSelection, Selmevex.Core.Framework.Utility.EHighlightMode> HighlightSelection { private get; set; }

        /// <summary>
        /// The placement and coordinate-system setters pass entityIds and matrices through as
        /// parallel lists without checking that their lengths match.
        /// </summary>
        public void SetPlacements(List<int> entityIds, List<Matrix4x4> matrices)
        {
            renderer.SetPlacements(entityIds, matrices);
        }

        public void SetAnimationPlacements(List<int> entityIds, List<Matrix4x4> matrices)
        {
            renderer.SetAnimationPlacements(entityIds, matrices);
        }

        public void SetCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices)
        {
            renderer.SetCoordinateSystems(entityIds, matrices);
        }

        public void SetAnimationCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices)
        {
            renderer.SetAnimationCoordinateSystems(entityIds, matrices);
        }

        public void SetFlashing(List<int> entityIds, bool flashing)
        {
            renderer.SetFlashing(entityIds, flashing);
        }

        public List<Matrix4x4> GetPlacements(List<int> entityIds)
        {
            return renderer.GetPlacements(entityIds);
        }

        /// <summary>
        /// Reads the current animation placements, then overwrites each with a default-constructed
        /// Matrix4x4, one per id in the same order, before returning the values read. For ids [4,
        /// 9] the two old matrices are captured, then two fresh ones are sent to the renderer.
        /// </summary>
        public List<Matrix4x4> GetAndResetAnimationPlacements(List<int> entityIds)
        {
            var result = renderer.GetAnimationPlacements(entityIds);
            renderer.SetAnimationPlacements(entityIds, entityIds.Select(id => new Matrix4x4()).ToList());
            return result;
        }

        public List<Matrix4x4> GetCoordinateSystems(List<int> entityIds)
        {
            return renderer.GetCoordinateSystems(entityIds);
        }

        /// <summary>
        /// Unlike GetAndResetAnimationPlacements, the read and the reset are done in one renderer
        /// call.
        /// </summary>
        public List<Matrix4x4> GetAndResetAnimationCoordinateSystems(List<int> entityIds)
        {
            return renderer.GetAndResetAnimationCoordinateSystems(entityIds);
        }

        public void ShowCrossSectionTool()
        {
            renderer.ShowCrossSectionTool();
        }

        public void HideCrossSectionTool()
        {
            renderer.HideCrossSectionTool();
        }

        public bool IsInScene(int occurrenceId)
        {
            return renderer.IsInScene(occurrenceId);
        }

        /// Checks all of the given IDs have the given visibility state and
        /// returns true. If any don't match then returns false.
        public bool AllObjectsHaveVisibilityState(List<int> occurrenceIds, bool visible)
        {
            return renderer.AllObjectsHaveVisibilityState(occurrenceIds, visible);
        }

        /// <summary>
        /// The setter always forwards and notifies, without comparing against the current mode.
        /// </summary>
        public EViewProjectionMode ViewProjectionMode
        {
            get { return renderer.GetCameraProjectionMode(); }
            set
            {
                renderer.SetCameraProjectionMode(value);
                FirePropertyChanged("ViewProjectionMode");
            }
        }

        public bool OccurrenceIsDeletedInSceneGraph(int occurrenceId)
        {
            return renderer.OccurrenceIsDeletedInSceneGraph(occurrenceId);
        }

        [Browsable(false)]
        public ICameraSettings CameraSettings
        {
            // Built fresh on every read from CameraSettingsFactory, which must be set; ClipX and
            // ClipY start at -1 and keep that value unless HasXYClips writes through its ref
            // parameters. Each read queries the renderer several times, and SetCameraSettings
            // performs one such read for its comparison.
            get
            {
                ICameraSettings result = CameraSettingsFactory.CreateCameraSettings();
                result.Projection = ViewProjectionMode;
                result.Position = renderer.GetCameraPosition();
                result.UpVector = renderer.GetCameraUpVector();
                result.ViewDirection = renderer.GetCameraViewDirection();
                result.TargetDistance = TargetDistance;
                result.WindowSize = renderer.GetCameraWindowSize();
                result.FieldOfView = renderer.GetCameraFieldOfView();
                float clipX = -1.0f;
                float clipY = -1.0f;
                renderer.HasXYClips(ref clipX, ref clipY);
                result.ClipX = clipX;
                result.ClipY = clipY;
                return result;
            }
            // Assignment is a non-forced SetCameraSettings, so null or an exactly equal value is
            // ignored.
            set
            {
                SetCameraSettings(value);
            }
        }

        /// <summary>
        /// Null is ignored; without force, settings exactly equal to the current ones are skipped,
        /// avoiding a redundant camera update and notification. Pass force to reapply anyway.
        /// </summary>
        public void SetCameraSettings(ICameraSettings settings, bool force = false)
        {
            if (settings == null)
            {
                return;
            }

            if (!force && CameraSettings.EqualsExact(settings))
            {
                return;
            }

            renderer.SetCameraWithSettings(settings);
            FirePropertyChanged("CameraSettings");
        }

        /// <summary>
        /// Same equality shortcut as SetCameraSettings but with no force option and no null guard,
        /// and it uses the renderer's direct camera setter instead of SetCameraWithSettings.
        /// </summary>
        public void SetCameraSettingsDirect(ICameraSettings cameraSettings)
        {
            if (CameraSettings.EqualsExact(cameraSettings))
            {
                return;
            }

            renderer.SetCameraDirect(cameraSettings);
            FirePropertyChanged("CameraSettings");
        }

        /// <summary>
        /// Skips both the equality check and the CameraSettings notification, applying the camera
        /// and scheduling a redraw only, so bindings are not refreshed.
        /// </summary>
        public void FastSetCameraSettings(ICameraSettings settings)
        {
            renderer.SetCameraWithSettings(settings);
            RedrawScene();
        }

        /// <summary>
        /// Every pick handler consults this; true switches from replacing the selection to
        /// add/remove toggling.
        /// </summary>
        private bool IsMultiOccurrenceSelectMode
        {
            get
            {
                return ControlKeyDown;
            }
        }

        public ICameraSettingsFactory CameraSettingsFactory { get; set; }

        public VerticalDirection MouseWheelZoomInDirection { get; set; }

        public float AnnotationTextHeight { get; set; }

        public void StartArrowCharmPlacement()
        {
            renderer.StartArrowCharmPlacement();
        }

        public void StartOverlayTextBoxPlacement()
        {
            renderer.StartOverlayTextBoxPlacement();
        }

        #region render view pick tool point
        // Handle pick in 3D window. object may be selected
        public void HandlePick(RenderPickToolOutputArgs[] outputArgs, System.Windows.Forms.MouseButtons mouseButton)
        {
            // A null array is ignored. A single result with ObjectId 0 is a click on empty space;
            // any other array, including an empty one, goes through the grouping below, where
            // results with ObjectId 0 are dropped. For example [{Occurrence, 4}, {Gdt, 10}] runs
            // the GDT handler with one item and then the occurrence handler with one item.
            if (outputArgs != null)
            {
                if (outputArgs.Length == 1 && outputArgs[0].ObjectId == 0)
                {
                    // mouse click in empty space. clear selection
                    HandlePickInEmptySpace(mouseButton);
                }
                else
                {
                    List<RenderPickToolOutputArgs> occurrancePick = new List<RenderPickToolOutputArgs>();
                    List<RenderPickToolOutputArgs> gdtPick = new List<RenderPickToolOutputArgs>();
                    List<RenderPickToolOutputArgs> supplementalGeometryPick = new List<RenderPickToolOutputArgs>();
                    List<RenderPickToolOutputArgs> overlayTextBoxPick = new List<RenderPickToolOutputArgs>();

                    //Divide the pick infromation into four groups by the pick type, so that
                    //each call the handlerPick method corresponding each group can be called only once in the if statement below.
                    //Originally HandlerPick method was called for each pick information,
                    //which could mess up selections.
                    foreach (RenderPickToolOutputArgs outputArg in outputArgs)
                    {
                        if (outputArg.ObjectId != 0)
                        {
                            switch (outputArg.Type)
                            {
                                case PickType.Occurrence:
                                    occurrancePick.Add(outputArg);
                                    break;
                                case PickType.Gdt:
                                    gdtPick.Add(outputArg);
                                    break;
                                case PickType.SupplementalGeometry:
                                    supplementalGeometryPick.Add(outputArg);
                                    break;
                                case PickType.CrossSectionClippingPlane:
                                    // Clipping-plane and None picks are only logged to the console
                                    // and never reach the selection.
                                    Console.WriteLine("PickType.CrossSectionClippingPlane encountered");
                                    break;
                                case PickType.OverlayTextBox:
                                    overlayTextBoxPick.Add(outputArg);
                                    break;
                                case PickType.None:
                                    Console.WriteLine("PickType.None encountered");
                                    break;
                            }
                        }
                    }
                    {
                        // Groups are handled in a fixed order, supplemental geometry, GDT, overlay
                        // text box, then occurrences, and each handler sees the selection as the
                        // previous one left it. Empty groups are skipped, so several results that
                        // all have ObjectId 0 change nothing.
                        IRenderPickToolOutputArgs[] outputArg;
                        if (supplementalGeometryPick.Count > 0)
                        {
                            outputArg = supplementalGeometryPick.ToArray();
                            HandleSupplementalGeometryPick(outputArg, mouseButton);
                        }
                        if (gdtPick.Count > 0)
                        {
                            outputArg = gdtPick.ToArray();
                            HandleGdtPick(outputArg, mouseButton);
                        }
                        if (overlayTextBoxPick.Count > 0)
                        {
                            outputArg = overlayTextBoxPick.ToArray();
                            HandleOverlayTextBoxPick(outputArg, mouseButton);
                        }
                        if (occurrancePick.Count > 0)
                        {
                            outputArg = occurrancePick.ToArray();
                            HandleOccurrencePick(outputArg, mouseButton);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empty-space clicks clear the selection only for a non-right click without
        /// ControlKeyDown; with multi-select on, or for a right click, the selection is kept.
        /// </summary>
        private void HandlePickInEmptySpace(System.Windows.Forms.MouseButtons mouseButton)
        {
            if (!IsMultiOccurrenceSelectMode)
            {
                if (mouseButton != System.Windows.Forms.MouseButtons.Right)
                {
                    selection.Clear();
                }
            }
        }

        private void HandleOccurrencePick(IRenderPickToolOutputArgs[] outputArgs, System.Windows.Forms.MouseButtons mouseButton)
        {
            HandleOccurrenceSelection(outputArgs, mouseButton);
        }

        /// <summary>
        /// With multi-select, each picked GDT item toggles: it is queued for removal if already
        /// selected (except on a right click, which never removes) and queued for addition
        /// otherwise, and both lists are applied in one call. Without it, only the first result
        /// counts and it replaces the selection unless it is already selected.
        /// </summary>
        private void HandleGdtPick(IRenderPickToolOutputArgs[] outputArgs, System.Windows.Forms.MouseButtons mouseButton)
        {
            if (IsMultiOccurrenceSelectMode)
            {
                List<ISelectedItem> addSelectionArgs = new List<ISelectedItem>();
                List<ISelectedItem> removeSelectionArgs = new List<ISelectedItem>();
                foreach (var outputArg in outputArgs)
                {
                    var selectedItem = new SelectedChildOccurrenceItem(EntityType.GdtOccurrence, outputArg.OwnerId, outputArg.ObjectId);
                    if (selection.ContainsNonFaceItem(selectedItem.EntityId))
                    {
                        if (mouseButton != System.Windows.Forms.MouseButtons.Right)
                        {
                            removeSelectionArgs.Add(selectedItem);
                        }
                    }
                    else
                    {
                        addSelectionArgs.Add(selectedItem);
                    }
                }
                selection.AddAndRemoveItemsInCurrentSelection(addSelectionArgs, removeSelectionArgs);
            }
            else
            {
                if (!selection.ContainsNonFaceItem(outputArgs[0].ObjectId))
                {
                    var outputArg = outputArgs[0];
                    var selectedItem = new SelectedChildOccurrenceItem(EntityType.GdtOccurrence, outputArg.OwnerId, outputArg.ObjectId);
                    selection.MakeCurrentSelection(selectedItem);
                }
            }
        }

        /// <summary>
        /// Same toggle rules as the GDT handler, except that in single-select mode the first
        /// overlay text box always becomes the current selection, even when already selected.
        /// </summary>
        private void HandleOverlayTextBoxPick(IRenderPickToolOutputArgs[] outputArgs, System.Windows.Forms.MouseButtons mouseButton)
        {
            if (IsMultiOccurrenceSelectMode)
            {
                List<ISelectedItem> addSelectionArgs = new List<ISelectedItem>();
                List<ISelectedItem> removeSelectionArgs = new List<ISelectedItem>();
                foreach (var outputArg in outputArgs)
                {
                    var selectedItem = new SelectedChildOccurrenceItem(EntityType.OverlayTextBoxOccurrence, outputArg.OwnerId, outputArg.ObjectId);
                    if (selection.ContainsNonFaceItem(selectedItem.EntityId))
                    {
                        if (mouseButton != System.Windows.Forms.MouseButtons.Right)
                        {
                            removeSelectionArgs.Add(selectedItem);
                        }
                    }
                    else
                    {
                        addSelectionArgs.Add(selectedItem);
                    }
                }
                selection.AddAndRemoveItemsInCurrentSelection(addSelectionArgs, removeSelectionArgs);
            }
            else
            {
                var outputArg = outputArgs[0];
                var selectedItem = new SelectedChildOccurrenceItem(EntityType.OverlayTextBoxOccurrence, outputArg.OwnerId, outputArg.ObjectId);
                selection.MakeCurrentSelection(selectedItem);
            }
        }

        /// <summary>
        /// Mirrors the GDT handler for supplemental geometry, tagging items with
        /// EntityType.SupplementalGeometry.
        /// </summary>
        private void HandleSupplementalGeometryPick(IRenderPickToolOutputArgs[] outputArgs, System.Windows.Forms.MouseButtons mouseButton)
        {
            if (IsMultiOccurrenceSelectMode)
            {
                List<ISelectedItem> addSelectionArgs = new List<ISelectedItem>();
                List<ISelectedItem> removeSelectionArgs = new List<ISelectedItem>();
                foreach (var outputArg in outputArgs)
                {
                    var selectedItem = new SelectedChildOccurrenceItem(EntityType.SupplementalGeometry, outputArg.OwnerId, outputArg.ObjectId);
                    if (selection.ContainsNonFaceItem(selectedItem.EntityId))
                    {
                        if (mouseButton != System.Windows.Forms.MouseButtons.Right)
                        {
                            removeSelectionArgs.Add(selectedItem);
                        }
                    }
                    else
                    {
                        addSelectionArgs.Add(selectedItem);
                    }
                }
                selection.AddAndRemoveItemsInCurrentSelection(addSelectionArgs, removeSelectionArgs);
            }
            else
            {
                if (!selection.ContainsNonFaceItem(outputArgs[0].ObjectId))
                {
                    var outputArg = outputArgs[0];
                    var selectedItem = new SelectedChildOccurrenceItem(EntityType.SupplementalGeometry, outputArg.OwnerId, outputArg.ObjectId);
                    selection.MakeCurrentSelection(selectedItem);
                }
            }
        }

        /// <summary>
        /// Converts an occurrence identifier to the part under it.
        /// </summary>
        /// <param name="inOccurrenceId">Input occurrence identifier</param>
        /// <returns>Part of the occurrence, or null</returns>
        private ICadPart GetPartFromOccurrenceId(int inOccurrenceId)
        {
            // Returns null when there is no product, no occurrence with that id, or when the
            // occurrence's DagComponent is not an ICadPart.
            ICadProduct product = Product;
            if(product == null)
            {
                return null;
            }
            ICadComponentOccurrence occurrence = product.OccurrenceById(inOccurrenceId);
            if(occurrence == null)
            {
                return null;
            }
            return occurrence.DagComponent as ICadPart;
        }
        /// <summary>
        /// Read through the toolkit's current document on every access; a null document yields a
        /// null product instead of throwing.
        /// </summary>
        private ICadProduct Product { get { return renderToolkit.GetDocument()?.GetProduct(); } }
        /// <summary>
        /// Setting writes a RenderTrace line each time, even when the value is unchanged.
        /// </summary>
        public ERenderManipulatorMode CameraMode
        {
            set
            {
                cameraMode = value;
                RenderTrace.Write("CameraMode set to {0}.", cameraMode);
            }
            get
            {
                return cameraMode;
            }
        }

        /// <summary>
        /// Entity type is looked up per pick so assemblies and parts are tagged differently. In
        /// multi-select, Ctrl+left on already selected occurrence 12 removes it, Ctrl+right on it
        /// leaves it, and either on an unselected one adds it. Single-select uses a plain
        /// SelectedItem for the first result and leaves the selection alone if that item is already
        /// selected.
        /// </summary>
        private void HandleOccurrenceSelection(IRenderPickToolOutputArgs[] outputArgs, System.Windows.Forms.MouseButtons mouseButton)
        {
            if (IsMultiOccurrenceSelectMode)
            {
                List<ISelectedItem> addSelectionArgs = new List<ISelectedItem>();
                List<ISelectedItem> removeSelectionArgs = new List<ISelectedItem>();
                foreach (var outputArg in outputArgs)
                {
                    var type = GetEntityType(outputArg.ObjectId);
                    var selectedItem = new SelectedChildOccurrenceItem(type, outputArg.OwnerId, outputArg.ObjectId);
                    if (selection.ContainsNonFaceItem(selectedItem.EntityId))
                    {
                        if (mouseButton != System.Windows.Forms.MouseButtons.Right)
                        {
                            removeSelectionArgs.Add(selectedItem);
                        }
                    }
                    else
                    {
                        addSelectionArgs.Add(selectedItem);
                    }
                }
                selection.AddAndRemoveItemsInCurrentSelection(addSelectionArgs, removeSelectionArgs);
            }
            else
            {
                if (!selection.ContainsNonFaceItem(outputArgs[0].ObjectId))
                {
                    var outputArg = outputArgs[0];
                    var type = GetEntityType(outputArg.ObjectId);
                    var selectedItem = new SelectedItem(type, outputArg.ObjectId);
                    selection.MakeCurrentSelection(selectedItem);
                }
            }

        }

        /// <summary>
        /// Anything not an ICadAssemblyOccurrence, including an id with no occurrence, is reported
        /// as PartOccurrence.
        /// </summary>
        private EntityType GetEntityType(int occurrenceId)
        {
            return Product.OccurrenceById(occurrenceId) is ICadAssemblyOccurrence  ? EntityType.AssemblyOccurrence : EntityType.PartOccurrence;
        }

        /// <summary>
        /// Shows the whole subtree under the given root with assembly highlighting suppressed,
        /// through the same path as any other show request.
        /// </summary>
        public void ShowAll(int rootOccurrenceId)
        {
            ShowOrHideObjects(new List<int> { rootOccurrenceId }, EHideShowMode.Show, true);
        }

        /// <summary>
        /// A face pid of -1 tells ExecuteHighlightTool to highlight the whole object.
        /// </summary>
        public void HighlightSelectionObjectId(int objectId, EHighlightMode highlightMode)
        {
            ExecuteHighlightTool(objectId, -1, highlightMode, EHighlightStyle.Default);
        }

        public void HighlightSelectionMultipleObjects(List<int> objectIds, EHighlightMode highlightMode)
        {
            ExecuteMultiHighlightTool(objectIds, null, highlightMode, EHighlightStyle.Default);
        }


        /// <summary>
        /// Faces are highlighted only when the occurrence resolves to a part; otherwise the call
        /// returns silently.
        /// </summary>
        public void HighlightFace(int inOccurrenceId, int inFacePid, EHighlightMode highlightMode)
        {
            ICadPart cadPart = GetPartFromOccurrenceId(inOccurrenceId);
            if (cadPart == null)
                return;

            ExecuteHighlightTool(inOccurrenceId, inFacePid, highlightMode, EHighlightStyle.Default);
        }

        /// <summary>
        /// Passes null object ids, so a non-empty face list is handled by the face branch of
        /// ExecuteMultiHighlightTool.
        /// </summary>
        public void HighlightMultipleFaces(List<int> ofids, EHighlightMode inHighlightMode)
        {
            ExecuteMultiHighlightTool(null, ofids, inHighlightMode, EHighlightStyle.Default);
        }

        public void HighlightQueryObjectId(int objectId, EHighlightMode highlightMode)
        {
            /// Keep track of what this object id has been queryHighlighted with
            queryHighlightMap[objectId] = highlightMode;
            // The map entry is overwritten, so only the latest query mode per id is remembered;
            // EHighlightStyle.Query keeps this apart from selection highlighting.
            ExecuteHighlightTool(objectId, -1, highlightMode, EHighlightStyle.Query);
        }

        /// <summary>
        /// Every id is recorded with the same mode before one multi-highlight call applies it.
        /// </summary>
        public void HighlightQueryMultipleObjects(List<int> objectIds, EHighlightMode highlightMode)
        {
            foreach (int occurrenceId in objectIds)
            {
                queryHighlightMap[occurrenceId] = highlightMode;
            }
            ExecuteMultiHighlightTool(objectIds, null, highlightMode, EHighlightStyle.Query);
        }

        /// <summary>
        /// this was added to handle cases where query highlighting and selection intersect
        /// in that case when we clear the query highlighting we need to re-apply the selection
        /// highlighting - technically this shouldn't have been necessary since they are at different
        /// priority levels but we've removed/clear the query priority level so..
        /// </summary>
        public void ClearQueryHighlighting()
        {

            // Selected occurrence ids go into a dictionary for quick lookup; Distinct prevents
            // ToDictionary from throwing on a duplicate key when the same id appears more than
            // once.
            var selectedOccIdsMap = selection.GetFilteredItems(EntityType.Occurrence)
                .Select(i => i.EntityId)
                .Distinct()
                .ToDictionary(id => id, id => id);

            List<int> clearIds = new List<int>();
            List<int> selectedIds = new List<int>();

            // Only ids whose last query mode was not Unhighlight are cleared. Example: map {5:
            // Highlight, 7: Unhighlight, 9: Highlight} with 9 selected gives clearIds [5, 9] and
            // selectedIds [9]; both lose query highlighting, 9 regains selection highlighting, and
            // the map is emptied.
            foreach (var kvp in queryHighlightMap)
            {
                if (kvp.Value != EHighlightMode.Unhighlight)
                {
                    if (selectedOccIdsMap.ContainsKey(kvp.Key))
                    {
                        selectedIds.Add(kvp.Key);
                    }
                    clearIds.Add(kvp.Key);
                }
            }
            // Unhighlighting must come first; reapplying the selection highlight afterwards
            // restores ids that were both query-highlighted and selected.
            ExecuteMultiHighlightTool(clearIds, null, EHighlightMode.Unhighlight, EHighlightStyle.Query);
            ExecuteMultiHighlightTool(selectedIds, null, EHighlightMode.Highlight, EHighlightStyle.Default);
            queryHighlightMap.Clear();
        }

        /// <summary>
        /// The anchor and the four text-box corner accessors all key on the GDT occurrence's Id, so
        /// gdtOccurrence must not be null.
        /// </summary>
        public Vector3d GetAnnotation3DTextLocationLeaderLineAnchor(ICadGdtOccurrence gdtOccurrence)
        {
            return renderer.GetAnnotation3DTextLocationLeaderLineAnchor(gdtOccurrence.Id);
        }

        public Vector3d GetAnnotation3DTextBox0(ICadGdtOccurrence gdtOccurrence)
        {
            return renderer.GetAnnotation3DTextBox0(gdtOccurrence.Id);
        }

        public Vector3d GetAnnotation3DTextBox1(ICadGdtOccurrence gdtOccurrence)
        {
            return renderer.GetAnnotation3DTextBox1(gdtOccurrence.Id);
        }

        public Vector3d GetAnnotation3DTextBox2(ICadGdtOccurrence gdtOccurrence)
        {
            return renderer.GetAnnotation3DTextBox2(gdtOccurrence.Id);
        }

        public Vector3d GetAnnotation3DTextBox3(ICadGdtOccurrence gdtOccurrence)
        {
            return renderer.GetAnnotation3DTextBox3(gdtOccurrence.Id);
        }

        /// <summary>
        /// Both plane-snapping methods change the annotation in the renderer and then raise
        /// EditAnnotation3DEvent so editors pick up the new orientation.
        /// </summary>
        public void SetToCurrentPrimaryPlane(IAnnotation3d annotation3D, ICadGdtOccurrence cadGdtOccurrence)
        {
            renderer.SetToCurrentPrimaryPlane(annotation3D);
            EditAnnotation3DEvent(this, new Tuple<IAnnotation3d, ICadGdtOccurrence>(annotation3D, cadGdtOccurrence));
        }

        public void SetToCurrentCameraPlane(IAnnotation3d annotation3D, ICadGdtOccurrence cadGdtOccurrence)
        {
            renderer.SetToCurrentCameraPlane(annotation3D);
            EditAnnotation3DEvent(this, new Tuple<IAnnotation3d, ICadGdtOccurrence>(annotation3D, cadGdtOccurrence));
        }

        /// <summary>
        /// Repaints requested while suppressed are recorded, not dropped; ResumeRepaint performs at
        /// most one of them.
        /// </summary>
        public void SuppressRepaint()
        {
            disableRepaint = true;
        }

        /// <summary>
        /// The flag is cleared before RedrawScene so the deferred redraw is not itself deferred.
        /// Example: suppress, call RedrawScene three times, resume, and the renderer is marked
        /// dirty once.
        /// </summary>
        public void ResumeRepaint()
        {
            disableRepaint = false;
            if (repaintNeeded)
            {
                RedrawScene();
                repaintNeeded = false;
            }
        }

        /// <summary>
        /// Raised with null sender and args; nothing is recoloured here, listeners do the work.
        /// </summary>
        public void RefreshSelectedViewOverrideColors()
        {
            RefreshViewOverrideColors?.Invoke(null, null);
        }

        /// <summary>
        /// Forwarded to the renderer, separate from the SuppressRepaint flag kept by this class.
        /// </summary>
        public void SuspendRedraw()
        {
            renderer.SuspendRedraw();
        }

        public void ResumeRedraw()
        {
            renderer.ResumeRedraw();
        }

        /// <summary>
        /// No renderer, or an objectId of zero or less, is traced and ignored. A facePid of -1
        /// highlights the whole object; any other value highlights that face. A renderer result of
        /// -1 is traced as an invalid object index and any other negative result as an invalid face
        /// index; failures never throw.
        /// </summary>
        public void ExecuteHighlightTool(int objectId, int facePid, EHighlightMode highlightMode, Selmevex.Core.Framework.EHighlightStyle highlightStyle)
        {

            if (Renderer == null)
            {
                RenderTrace.Write("Render target is null.");
                return;
            }

            if (objectId <= 0)
            {
                RenderTrace.Write("Invalid object index input.");
                return;
            }

            if (facePid != -1)
            {
                int highlightResult = Renderer.HighlightFace(objectId, facePid, highlightMode, highlightStyle);
                if (highlightResult < 0)
                {
                    string errorMethod = highlightResult == -1 ? "Invalid object index" : "Invalid face index";
                    RenderTrace.Write(errorMethod);
                    return;
                }
            }
            else
            {
                if (Renderer.HighlightObject(objectId, highlightMode, highlightStyle, Product) < 0)
                {
                    RenderTrace.Write("Invalid object index.");
                    return;
                }
            }
        }

        /// <summary>
        /// Chooses the face path whenever facePids is non-null and non-empty, ignoring objectIds;
        /// otherwise objectIds go to the object path as given. Negative renderer results are traced
        /// the same way as in ExecuteHighlightTool.
        /// </summary>
        public void ExecuteMultiHighlightTool(List<int> objectIds, List<int> facePids, EHighlightMode highlightMode, Selmevex.Core.Framework.EHighlightStyle highlightStyle)
        {

            if (Renderer == null)
            {
                RenderTrace.Write("Render target is null.");
                return;
            }

            if (facePids != null && facePids.Count > 0)
            {
                int highlightResult = Renderer.HighlightMultipleFaces(facePids, highlightMode, highlightStyle);
                if (highlightResult < 0)
                {
                    string errorMethod = highlightResult == -1 ? "Invalid object index" : "Invalid face index";
                    RenderTrace.Write(errorMethod);
                    return;
                }
            }
            else
            {
                if (Renderer.HighlightMultipleObjects(objectIds, highlightMode, highlightStyle, Product) < 0)
                {
                    RenderTrace.Write("Invalid object index.");
                    return;
                }
            }
        }
        /// <summary>
        /// Does nothing before Initialize. With any component, GDT or supplemental geometry
        /// selected it fits the view to the selected occurrences; otherwise it fits the whole
        /// scene.
        /// </summary>
        public void ZoomToSelectionExtents()
        {

            if (renderer != null)
            {
                if (selection.IsAnyComponentOccurrenceSelected || selection.IsAnyGdtOccurrenceSelected || selection.IsAnySupplementalGeometryOccurrenceSelected)
                {
                    ZoomToCenterOfSelectedOccurrences();
                }
                else
                {
                    ZoomToSceneExtents();
                }
            }
        }

        /// <summary>
        /// Only items matching EntityType.Occurrence are passed to ViewFit; after fitting, a redraw
        /// and a CameraSettings notification follow, as in ZoomToSceneExtents.
        /// </summary>
        private void ZoomToCenterOfSelectedOccurrences()
        {
            var occurrenceIds = selection.GetFilteredItems(EntityType.Occurrence)
                .Select(item => item.EntityId)
                .ToList();
            renderer.ViewFit(occurrenceIds);
            RedrawScene();
            FirePropertyChanged("CameraSettings");
        }

        public BBox GetBoundingBox(List<int> occurrenceIds)
        {
            return renderer.GetBBox(occurrenceIds);
        }

        public void ZoomToSceneExtents()
        {
            // Guarded against a missing renderer, unlike the plain ViewFit methods further down.
            if (renderer != null)
            {
                renderer.ViewFit();
                RedrawScene();
                FirePropertyChanged("CameraSettings");
            }
        }

        /// <summary>
        /// Is the object hidden?
        /// </summary>
        /// <param name="inObjectId">id of occurrence.</param>
        /// <returns>is object hidden from view</returns>
        public bool IsObjectHidden(int inObjectId)
        {
            // False when no renderer exists yet.
            return renderer != null && renderer.IsObjectHidden(inObjectId);
        }

        // Apply the show/hide selections to 3d graph
        public void ShowOrHideObjects(List<int> entityIds, EHideShowMode visibilityMode, bool suppressAssemblyHighlight)
        {
            // Does nothing before Initialize. The renderer returns the nodes it touched, which go
            // to EntityVisibilityChanged together with the ChangingView state so listeners can
            // tell view-driven changes apart.
            if (renderer == null)
            {
                return;
            }

            var nodesTouched = renderer.SetObjectVisibility(entityIds, visibilityMode, suppressAssemblyHighlight);
            RedrawScene();

            EntityVisibilityChanged?.Invoke(this, new EntityVisibilityChangedEventArgs(nodesTouched, changingView));
        }


        /// <summary>
        /// Both steps happen in one renderer call, followed by one redraw and one visibility event
        /// carrying the combined touched nodes.
        /// </summary>
        public void HideThenShowObjects(List<int> idsToHide, List<int> idsToShow, bool suppressAssemblyHighlight, EHideShowMode showMode)
        {
            if (renderer == null)
            {
                return;
            }
            Dictionary<int, EHideFlag> nodesTouched = renderer.HideThenShowObjects(idsToHide, idsToShow, suppressAssemblyHighlight, showMode);
            RedrawScene();
            EntityVisibilityChanged?.Invoke(this, new EntityVisibilityChangedEventArgs(nodesTouched, changingView));
        }

        /// <summary>
        /// Stores the shared selection object; the view reads and changes it during picking,
        /// zooming and highlighting.
        /// </summary>
        public void SetSelectionObject(IBasicSelection inList)
        {
            selection = inList;
        }

        /// <summary>
        /// Central repaint request: while suppressed it only sets repaintNeeded, and before
        /// Initialize it does nothing.
        /// </summary>
        public void RedrawScene()
        {
            if (disableRepaint)
            {
                repaintNeeded = true;
                return;
            }

            if (renderer != null)
            {
                renderer.Dirty();
            }
        }

        /// <summary>
        /// Test hook passed straight through; it requires Initialize to have run.
        /// </summary>
        public void SyncRendererForTest()
        {
            renderer.SyncRendererForTest();
        }

        /// <summary>
        /// Changed the size of the 3D Viewport
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void ResizeView(int width, int height)
        {
            renderer.Resize(width, height);
        }

        /// <summary>
        /// Handler to turn off sceneretained rendering optimization
        /// after a period of inaction
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">args</param>
        private void ManipulateTimerHandler(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per start; the renderer is then told to
            // render full detail and marked dirty so the next frame uses it.
            manipulateTimer.Stop();

            // Set the flag to force a re-render
            renderer.SetForceRenderDetails(true);
            renderer.Dirty();
        }

        //--Placement Widget--//
        public void ResetPlacement(List<int> entityIds)
        {
            DoResetPlacement(false, entityIds);
        }

        public void ResetPlacementAndCoordinateSystems(List<int> entityIds)
        {
            DoResetPlacement(true, entityIds);
        }

        public void ResetCrossSectionBoundingBox()
        {
            renderer.ResetCrossSectionBoundingBox();
            FirePropertyChanged("EnableCrossSectionTool");
        }

        public void SetCurrentlySelectedClippingPlaneAsPrimary()
        {
            renderer.SetCurrentlySelectedClippingPlaneAsPrimary();
        }

        /// <summary>
        /// Both clipping toggles act on the selected occurrences minus the root, as filtered by
        /// GetSelectedOccurrenceIds.
        /// </summary>
        public void DisableClippingForSelectedItems()
        {
            renderer.DisableClippingForSelectedOccurrences(GetSelectedOccurrenceIds());
        }

        public void EnableClippingForSelectedItems()
        {
            renderer.EnableClippingForSelectedOccurrences(GetSelectedOccurrenceIds());
        }

        private void DoResetPlacement(bool resetCoordinateSystem, List<int> entityIds)
        {
            // ResetPlacement will force a full screen refresh for each occurrence. When resetting placements
            // for multiple occurrences (such as resetting all children of an assembly), the ResetPlacementMultiple
            // method should be used for performance reasons. This method will reset the placements of an array of
            // occurrences without refreshing and then the last occurrence will be reset with a full refresh.
            int lastOccurrenceIndex = entityIds.Count - 1;
            // Example with ids [3, 8, 12]: all three go through ResetPlacementMultiple with the
            // refresh argument false, then 12 is reset again with true, so one refresh covers the
            // batch. An empty list gives lastOccurrenceIndex -1, so only the batch call runs, with
            // no refreshing reset.
            renderer.ResetPlacementMultiple(resetCoordinateSystem, entityIds, false);
            if (lastOccurrenceIndex >= 0)
            {
                renderer.ResetPlacement(resetCoordinateSystem, entityIds[lastOccurrenceIndex], true);
            }
        }

        public void RealignCoordinateSystem()
        {
            // Needs a non-empty selection and a HighlightSelection delegate, which is called to
            // unhighlight and then rehighlight so highlights follow the realigned system.
            if (selection != null && selection.Count > 0)
            {
                renderer.RealignCoordinateSystem();

                // Reset highlighting on selected item(s)
                HighlightSelection(selection, EHighlightMode.Unhighlight);
                HighlightSelection(selection, EHighlightMode.Highlight);
            }
        }

        /// <summary>
        /// Raised directly with null args, so a subscriber must exist; SnapAnnotationToModelPlane
        /// works the same way.
        /// </summary>
        public void SnapAnnotationToCameraPlane()
        {
            SnapAnnotationToCameraPlaneEvent(this, null);
        }

        public void SnapAnnotationToModelPlane()
        {
            SnapAnnotationToModelPlaneEvent(this, null);
        }

        //--Properties--//
        private float TargetDistance
        {
            get { return renderer.GetCameraTargetDistance(); }
        }

        public SelmevexViewId ViewId
        {
            get { return viewId; }
        }

        public IKeyHandler ShortcutKeyHandler { get; set; }

        public bool EnableCrossSectionTool
        {
            get { return enableCrossSectionTool; }
            set
            {
                // Only a real change does anything. The renderer's tool is shown or hidden only
                // when the scene has a root node; without one just the flag changes, yet
                // PropertyChanged is still raised.
                if (enableCrossSectionTool != value)
                {
                    enableCrossSectionTool = value;
                    if (HasRootNode)
                    {
                        if (enableCrossSectionTool)
                        {
                            renderer.ShowCrossSectionTool();
                        }
                        else
                        {
                            renderer.HideCrossSectionTool();
                        }
                    }
                    FirePropertyChanged("EnableCrossSectionTool");
                }
            }
        }

        public bool CrossSectionPlaneIsSelected
        {
            get { return renderer.CrossSectionPlaneIsSelected(); }
        }

        public float BoxCrossSectionMargin
        {
            get { return renderer.GetBoxCrossSectionMargin(); }
        }

        /// <summary>
        /// Changes and notifies only when the plane's current state differs, so repeated calls with
        /// the same value are silent.
        /// </summary>
        public void SetClippingPlaneEnabled(int clippingPlaneIndex, bool enabled)
        {
            if (renderer.ClippingPlaneIsEnabled(clippingPlaneIndex) != enabled)
            {
                renderer.SetClippingPlaneEnabled(clippingPlaneIndex, enabled);
                FirePropertyChanged("EnableCrossSectionTool");
            }
        }

        /// <summary>
        /// Compared with exact float equality; any difference, however small, is applied and
        /// notified.
        /// </summary>
        public void SetBoxCrossSectionMargin(float margin)
        {
            if (renderer.GetBoxCrossSectionMargin() != margin)
            {
                renderer.SetBoxCrossSectionMargin(margin);
                FirePropertyChanged("EnableCrossSectionTool");
            }
        }

        public bool ClippingPlaneIsEnabled(int clippingPlaneIndex)
        {
            return renderer.ClippingPlaneIsEnabled(clippingPlaneIndex);
        }

        public bool EnablePlacementWidgets
        {
            get { return enablePlacementWidgets; }
        }

        /// <summary>
        /// Pushes the value to the renderer and notifies only on change.
        /// </summary>
        public void SetEnablePlacementWidgets(bool enableWidget)
        {
            if (enablePlacementWidgets != enableWidget)
            {
                enablePlacementWidgets = enableWidget;
                renderer.EnablePlacementWidget(enablePlacementWidgets);
                FirePropertyChanged("EnablePlacementWidgets");
            }
        }

        public bool IsPlacementDirty
        {
            get { return isPlacementDirty; }
        }

        public bool IsBoxCrossSectionDirty
        {
            get { return isBoxCrossSectionDirty; }
        }

        public bool IsViewColorDirty
        {
            get { return isViewColorDirty; }
        }

        public void SetBoxCrossSectionClippingPlaneInfo(INamedView namedView)
        {
            // Clipping info turns the tool on, loads the box, then applies each of the six planes'
            // enabled flags, indexed by casting the EClippingPlanes value, so enabled must hold
            // those six entries. Without info the box is cleared before the tool is disabled.
            if (namedView.ClippingPlaneInfo != null)
            {
                EnableCrossSectionTool = true;
                renderer.SetBoxClippingPlaneInfo(namedView.ClippingPlaneInfo);
                SetClippingPlaneEnabled((int)EClippingPlanes.XPlus, namedView.ClippingPlaneInfo.enabled[(int)EClippingPlanes.XPlus]);
                SetClippingPlaneEnabled((int)EClippingPlanes.XMinus, namedView.ClippingPlaneInfo.enabled[(int)EClippingPlanes.XMinus]);
                SetClippingPlaneEnabled((int)EClippingPlanes.YPlus, namedView.ClippingPlaneInfo.enabled[(int)EClippingPlanes.YPlus]);
                SetClippingPlaneEnabled((int)EClippingPlanes.YMinus, namedView.ClippingPlaneInfo.enabled[(int)EClippingPlanes.YMinus]);
                SetClippingPlaneEnabled((int)EClippingPlanes.ZPlus, namedView.ClippingPlaneInfo.enabled[(int)EClippingPlanes.ZPlus]);
                SetClippingPlaneEnabled((int)EClippingPlanes.ZMinus, namedView.ClippingPlaneInfo.enabled[(int)EClippingPlanes.ZMinus]);
                FirePropertyChanged("EnableCrossSectionTool");
            }
            else
            {
                renderer.ClearBoxClippingPlaneInfo();
                EnableCrossSectionTool = false;
            }
        }

        public void SetClippingPlanes(List<Plane3d> clippingPlanes)
        {
            renderer.SetClippingPlanes(clippingPlanes);
        }

        public void ClearBoxClippingPlaneInfo()
        {
            renderer.ClearBoxClippingPlaneInfo();
        }

        public List<Plane3d> GetClippingPlanes()
        {
            return renderer.GetClippingPlanes();
        }

        public BoxClippingPlaneInfo GetBoxClippingPlaneInfo()
        {
            return renderer.GetBoxClippingPlaneInfo();
        }

        public void SetBoxClippingPlaneInfo(BoxClippingPlaneInfo boxClippingPlaneInfo)
        {
            renderer.SetBoxClippingPlaneInfo(boxClippingPlaneInfo);
        }

        public void SetupCameraWithView(INamedView namedView, bool fixedCameraSettings)
        {
            renderer.SetCameraWithView(namedView, fixedCameraSettings);
        }

        public void ViewFit()
        {
            renderer.ViewFit();
        }

        public void ViewFit(List<int> objectIds)
        {
            renderer.ViewFit(objectIds);
        }

        /// <summary>
        /// Requires a renderer; EnableCrossSectionTool uses it to decide whether to touch the
        /// renderer.
        /// </summary>
        public bool HasRootNode
        {
            get { return renderer.HasRootNode(); }
        }

        public Color4f GetColorOfFirstFaceOnPartOccurrence(int occurrenceId)
        {
            return renderer.GetColorOfFirstFaceOnPartOccurrence(occurrenceId);
        }

        #endregion render view pick tool point

        /// <summary>
        /// Opens developer tools for whichever browser is current.
        /// </summary>
        public void ShowDevTools()
        {
            browser.ShowDevTools();
        }

        /// <summary>
        /// Called from OnLoadingStateChanged after each completed load; needs the renderer from
        /// Initialize.
        /// </summary>
        public void InitBrowser()
        {
            renderer.InitBrowser();
        }

        /// <summary>
        /// Replaces the browser with the one the renderer currently reports, cast to Browser; the
        /// external-process path picks up a new instance this way.
        /// </summary>
        public void BrowserExternalProcessReplaceInstance(TestBrowserExternalProcessManager.BrowserExternalProcessPort port)
        {
            browser = (Browser)Renderer.GetBrowser();
        }
        /// <summary>
        /// Raised by FirePropertyChanged with this view as sender.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion Render View Members
    }
}
