/*
 * Turns calls coming from the renderer into .NET events and view updates. RenderViewCallback keeps
 * the RenderView it was built with and the synchronization context that was current at
 * construction. Most of its methods wrap their arguments in ContextMenuLocation, HandlePickData,
 * PlaceCharmData or a style editor location, then post the event raise through that context, so
 * handlers run later on that context's thread and the caller does not wait. The placement and
 * style change methods instead call straight into the RenderView or its Renderer on the caller's
 * thread. BuildAnnotation3d shares a flag with the RenderView so that repeated requests are
 * dropped until the flag is set again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Selmevex.Core.Framework;
using Matrix4x4 = Selmevex.Core.Framework.Utility.Math.Matrix4x4;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls.Render
{
    /// <summary>
    /// Screen position and device pixel ratio at which the text box style editor should appear;
    /// ShowTextBoxStyleEditor builds it and delivers it as the event argument.
    /// </summary>
    public class TextBoxStyleEditorLocation
    {
        public int x;
        public int y;
        public double devicePixelRatio;

        public TextBoxStyleEditorLocation(int x, int y, double devicePixelRatio)
        {
            this.x = x;
            this.y = y;
            this.devicePixelRatio = devicePixelRatio;
        }
    }

    /// <summary>
    /// Pick results plus the mouse button that caused the pick, as handed to HandlePickRequest
    /// subscribers; outputArgs is null when the renderer reported no object ids.
    /// </summary>
    public class HandlePickData
    {
        public Selmevex.Core.Component.Render.Implementation.Toolkits.RenderPickToolOutputArgs[] outputArgs;
        public MouseButtons mouseButtons;

        public HandlePickData(Selmevex.Core.Component.Render.Implementation.Toolkits.RenderPickToolOutputArgs[] outputArgs,MouseButtons mouseButtonPressed = MouseButtons.None)
        {
            this.outputArgs = outputArgs;
            this.mouseButtons = mouseButtonPressed;
        }
    }

    /// <summary>
    /// Two coordinate arrays passed through PlaceCharm unchanged; both fields hold the caller's own
    /// array references, not copies.
    /// </summary>
    public class PlaceCharmData
    {
        public double[] to;
        public double[] from;

        public PlaceCharmData(double[] to, double[] from)
        {
            this.to = to;
            this.from = from;
        }
    }

    public class RenderViewCallback
    {
        private readonly RenderView renderView;
        private readonly System.Threading.SynchronizationContext syncContext;		// The SynchronizationContext for the UI thread

        //Creates a new RenderViewCallback object
        public RenderViewCallback(RenderView renderView)
        {
            this.renderView = renderView;

            // AsyncOperationManager returns the context current on the constructing thread, or a
            // default one that posts to the thread pool if there is none, so this object has to be
            // created on the UI thread for posted handlers to run there.
            syncContext = System.ComponentModel.AsyncOperationManager.SynchronizationContext;
        }

        public event EventHandler<ContextMenuLocation> ShowContextMenuRequest;
        public event EventHandler<RichTextStyleEditorLocation> ShowRichTextStyleEditorRequest;
        public event EventHandler HideRichTextStyleEditorRequest;
        public event EventHandler<TextBoxStyleEditorLocation> ShowTextBoxStyleEditorRequest;
        public event EventHandler HideTextBoxStyleEditorRequest;

        public event EventHandler<HandlePickData> HandlePickRequest;
        public event EventHandler<string> HandleFirePropertyChangedRequest;
        public event EventHandler<int> HandleInitAnnotation3dEditDataRequest;
        public event EventHandler<double[]> HandleBuildAnnotation3dRequest;
        public event EventHandler<double[]> HandleAddAnnotation3dRequest;
        public event EventHandler<double[]> HandlePlaceOverlayTextBoxRequest;
        public event EventHandler<double[]> HandleBuildOverlayTextBoxRequest;
        public event EventHandler HandleFileDropRequest;
        public event EventHandler<PlaceCharmData> HandlePlaceCharm;

        public event EventHandler HandleFireAddedOverlayTextBox;

        public void ShowContextMenu(int x, int y)
        {
			ContextMenuLocation response = new ContextMenuLocation(x, y);

			// Explicitly post to the Form's UI thread that even that is raised
			syncContext.Post(o => ShowContextMenuRequest(this, response), null);
        }

        /// <summary>
        /// Converts parallel arrays from the renderer into pick results. pickTypes is read at the
        /// same index as objectIds, so it must be at least as long. mouseButtonPressedCadDoc is a
        /// flag value where 1 is Left, 2 is Middle and 4 is Right; any other value, including a
        /// combination such as 3, gives None.
        /// </summary>
        public void HandlePick(int[] objectIds, int[] pickTypes, bool controlKeyDown, int mouseButtonPressedCadDoc)
        {
            // Set on the calling thread before posting, so the value is already current when the
            // pick handler later runs.
            renderView.ControlKeyDown = controlKeyDown;

            List<Selmevex.Core.Component.Render.Implementation.Toolkits.RenderPickToolOutputArgs> outputArgs = null;
            // Null ids leave outputArgs null and the event gets a null array; an empty ids array
            // yields an empty result array instead.
            if (objectIds != null)
            {
                outputArgs = new List<Selmevex.Core.Component.Render.Implementation.Toolkits.RenderPickToolOutputArgs>(objectIds.Length);
                for (var i = 0; i < objectIds.Length; i++)
                {
                    var objectId = objectIds[i];
                    var pickType = (PickType)pickTypes[i];
                    // Every entry is reported as a successful pick, with only ObjectId and Type
                    // taken from the input; FacePid of -1 and zero OwnerId and Pid are fixed
                    // values.
                    var po = new Selmevex.Core.Component.Render.Implementation.Toolkits.RenderPickToolOutputArgs()
                    {
                        ErrorMessage = "",
                        ObjectId = objectId,
                        FacePid = -1,
                        OwnerId = 0,
                        Pid = 0,
                        Success = true,
                        Type = pickType,
                    };

                    outputArgs.Add(po);
                }
            }
            
            var mouseButtonPressed = MouseButtons.None;

            switch (mouseButtonPressedCadDoc)
            {
                case 1:
                    mouseButtonPressed = MouseButtons.Left;
                    break;
                case 2:
                    mouseButtonPressed = MouseButtons.Middle;
                    break;
                case 4:
                    mouseButtonPressed = MouseButtons.Right;
                    break;
            }

            Selmevex.Core.Component.Render.Implementation.Toolkits.RenderPickToolOutputArgs[] outputArgsArray = outputArgs?.ToArray();
            HandlePickData response = new HandlePickData(outputArgsArray, mouseButtonPressed);

            // Explicitly post to the Form's UI thread that even that is raised
            syncContext.Post(o => HandlePickRequest(this, response), null);
        }

        public void FirePropertyChanged(string propertyName)
        {
            // Explicitly post to the Form's UI thread that even that is raised
            syncContext.Post(o => HandleFirePropertyChangedRequest(this, propertyName), null);
        }

        /// <summary>
        /// Runs on the calling thread, not posted; the doubles are handed to the Matrix4x4
        /// constructor to build the widget transform.
        /// </summary>
        public void FirePlacementWidgetMoved(double[] doubles)
        {
            Matrix4x4 matrix = new Matrix4x4(doubles);
            renderView.FirePlacementWidgetMoved(matrix);
        }

        /// <summary>
        /// Also runs directly on the calling thread, going through the view's Renderer rather than
        /// raising an event.
        /// </summary>
        public void FirePlacementDirty()
        {
            renderView.Renderer.FirePlacementDirty();
        }

        public void FireAddedOverlayTextBox()
        {
            // Subscribers receive null as the event arguments.
            syncContext.Post(o => HandleFireAddedOverlayTextBox(this, null), null);
        }

        public void InitAnnotation3dEditData(int occurrenceId)
        {
            syncContext.Post(o => HandleInitAnnotation3dEditDataRequest(this, occurrenceId), null);
        }

        /// <summary>
        /// Throttles builds: while renderView.CanHandleBuildAnnotation3d is false, unforced
        /// requests are dropped rather than queued. For example, with the flag true, three quick
        /// calls with forceRequest false post only the first. A call with forceRequest true posts
        /// regardless and clears the flag as well.
        /// </summary>
        public void BuildAnnotation3d(bool forceRequest,double[] data)
        {
            // feature to prevent delegate from piling-up while processing of 3d annotation is blocking 
            // the UI thread.
            if(renderView.CanHandleBuildAnnotation3d || forceRequest)
            {
                renderView.CanHandleBuildAnnotation3d = false;
                // data is captured by reference, so the handler sees the array as it is when the
                // posted delegate runs.
                syncContext.Post(o => HandleBuildAnnotation3dRequest(this, data), null);
            }
        }

        public void AddAnnotation3d(double[] data)
        {
            syncContext.Post(o => HandleAddAnnotation3dRequest(this, data), null);
        }

        public void PlaceOverlayTextBox(double[] data)
        {
            syncContext.Post(o => HandlePlaceOverlayTextBoxRequest(this, data), null);
        }

        public void BuildOverlayTextBox(double[] data)
        {
            syncContext.Post(o => HandleBuildOverlayTextBoxRequest(this, data), null);
        }

        public void PlaceCharm(double[] to, double[] from)
        {
            // PlaceCharmData is created inside the delegate, so it is built on the context's
            // thread when the post runs.
            syncContext.Post(o => HandlePlaceCharm(this, new PlaceCharmData(to,from)), null);
        }

        public void FileDrop()
        {
            // Unlike the other events, the sender passed here is null.
            syncContext.Post(o => HandleFileDropRequest(null, null), null);
        }

        public void ShowRichTextStyleEditor(int x, int y, double devicePixelRatio)
        {
            var location = new RichTextStyleEditorLocation(x, y, devicePixelRatio);

            // Explicitly post to the Form's UI thread that even that is raised
            syncContext.Post(o => ShowRichTextStyleEditorRequest(this, location), null);
        }

        public void HideRichTextStyleEditor()
        {
            syncContext.Post(o => HideRichTextStyleEditorRequest(this, null), null);
        }

        public void ShowTextBoxStyleEditor(int x, int y, double devicePixelRatio)
        {
            var location = new TextBoxStyleEditorLocation(x, y, devicePixelRatio);

            // Explicitly post to the Form's UI thread that even that is raised
            syncContext.Post(o => ShowTextBoxStyleEditorRequest(this, location), null);
        }

        public void HideTextBoxStyleEditor()
        {
            syncContext.Post(o => HideTextBoxStyleEditorRequest(this, null), null);
        }

        /// <summary>
        /// The style change methods from here on forward the value straight to the RenderView on
        /// the calling thread, without posting.
        /// </summary>
        public void FireRichTextStyleFontChanged(string font)
        {
            renderView.FireRichTextStyleFontChanged(font);
        }

        public void FireRichTextStyleFontSizeChanged(string size)
        {
            renderView.FireRichTextStyleFontSizeChanged(size);
        }

        public void FireRichTextStyleColorChanged(string color)
        {
            renderView.FireRichTextStyleColorChanged(color);
        }

        public void FireRichTextStyleBoldChanged(bool bold)
        {
            renderView.FireRichTextStyleBoldChanged(bold);
        }

        public void FireRichTextStyleItalicChanged(bool italic)
        {
            renderView.FireRichTextStyleItalicChanged(italic);
        }

        public void FireRichTextStyleAlignmentChanged(string alignment)
        {
            renderView.FireRichTextStyleAlignmentChanged(alignment);
        }

        public void FireTextBoxStyleBoxTypeChanged(string boxType)
        {
            renderView.FireTextBoxStyleBoxTypeChanged(boxType);
        }

        public void FireTextBoxStyleLeaderLineTypeChanged(string leaderLineType)
        {
            renderView.FireTextBoxStyleLeaderLineTypeChanged(leaderLineType);
        }

        public void FireTextBoxStyleBorderWidthChanged(string borderWidth)
        {
            renderView.FireTextBoxStyleBorderWidthChanged(borderWidth);
        }

        public void FireTextBoxStyleBorderColorChanged(string borderColor)
        {
            renderView.FireTextBoxStyleBorderColorChanged(borderColor);
        }

        public void FireTextBoxStyleBackgroundColorChanged(string backgroundColor)
        {
            renderView.FireTextBoxStyleBackgroundColorChanged(backgroundColor);
        }
    }
}
