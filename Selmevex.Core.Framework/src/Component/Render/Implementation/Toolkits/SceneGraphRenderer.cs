/*
 * Holds the renderer's per-document state and its document-level operations: loading and clearing,
 * redraw control, visibility, highlighting and geometry queries. Visibility is tracked in the
 * visibility dictionary and applied through SetVisibility. SetVisibility can spread a flag over an
 * occurrence's subtree and collects every changed id, so that a single setVisibility call carries
 * the whole batch. Queries such as IsInScene, GetVisibleOccurrenceIds and GetBBox walk the product
 * of the document given to SetDocument, so they return empty or false results until a document is
 * set. Redraw requests go through a suspend counter that holds back Dirty until the outermost
 * ResumeRedraw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>
    /// The renderer over a browser's scene page: it keeps the scene state the workstation reads
    /// back (visibility, placements, clipping, camera, display settings) and sends each change to
    /// the page as a call on its "scene" object.
    /// </summary>
    public partial class SceneGraphRenderer : IRenderer
    {
        private readonly Browser browser;
        /// <summary>
        /// Holds only ids that were explicitly hidden or shown; a missing id counts as visible.
        /// </summary>
        private readonly Dictionary<int, EHideFlag> visibility = new Dictionary<int, EHideFlag>();
        /// <summary>
        /// Per-entity matrices keyed by id. SetDocument clears them, and the view-state methods
        /// read them through Read.
        /// </summary>
        private readonly Dictionary<int, Matrix4x4> placements = new Dictionary<int, Matrix4x4>();
        private readonly Dictionary<int, Matrix4x4> coordinateSystems = new Dictionary<int, Matrix4x4>();
        private readonly Dictionary<int, Matrix4x4> animationPlacements = new Dictionary<int, Matrix4x4>();
        private readonly Dictionary<int, Matrix4x4> animationCoordinateSystems = new Dictionary<int, Matrix4x4>();
        /// <summary>
        /// Occurrence ids that are excluded from clipping.
        /// </summary>
        private readonly HashSet<int> clippingDisabled = new HashSet<int>();
        private List<Plane3d> clippingPlanes = new List<Plane3d>();
        /// <summary>
        /// Indices of the enabled clipping planes. They are rebuilt from the flags whenever box
        /// clipping info is set.
        /// </summary>
        private readonly HashSet<int> enabledClippingPlanes = new HashSet<int>();
        private BoxClippingPlaneInfo boxClippingPlaneInfo;
        private float boxCrossSectionMargin;
        private RenderSettings renderSettings = new RenderSettings();
        private RenderMode renderMode = RenderMode.Shaded;
        /// <summary>
        /// Non-null only between a capture prepare and its restore.
        /// </summary>
        private RenderSettings capturedRenderSettings;
        private RenderMode capturedRenderMode;
        private EViewProjectionMode projectionMode = EViewProjectionMode.Orthographic;
        private Vector3d cameraPosition = new Vector3d(0, 0, 1);
        private Vector3d cameraUpVector = new Vector3d(0, 1, 0);
        private Vector3d cameraViewDirection = new Vector3d(0, 0, -1);
        private float cameraTargetDistance = 1.0f;
        private float cameraWindowSize = 1.0f;
        private float cameraFieldOfView = 45.0f;
        /// <summary>
        /// A negative value means no clip on that axis; see HasXYClips.
        /// </summary>
        private float clipX = -1.0f;
        private float clipY = -1.0f;
        private bool includeBodyOccurrences;
        private bool crossSectionToolShown;
        /// <summary>
        /// Nesting depth of SuspendRedraw calls; at zero, Dirty redraws at once.
        /// </summary>
        private int redrawSuspendCount;
        private ICadDocument document;

        public SceneGraphRenderer(Browser browser)
        {
            this.browser = browser;
        }

        public event EventHandler PlacementDirty;
        public event EventHandler BoxCrossSectionDirty;
        public event EventHandler AddedAnnotation;
        public event EventHandler AddedOverlayTextBox;
        public event EventHandler SceneCleared;

        /// <summary>True in test runs (the page then reports when it has drawn).</summary>
        public bool IsTestMode { get; private set; }

        private ICadScriptDocument recipe;

        public ICadScriptDocument Recipe()
        {
            return recipe;
        }

        public void SetRecipe(ICadScriptDocument recipeDocument)
        {
            recipe = recipeDocument;
        }

        /// <summary>
        /// Drops all per-entity visibility and matrix state left from the previous document;
        /// clipping, camera and render settings are kept. A null document sends clear and raises
        /// SceneCleared. Otherwise, load is sent with the root occurrence id, or with 0 when the
        /// product or its root is missing.
        /// </summary>
        public bool SetDocument(ICadDocument cadDocument)
        {
            document = cadDocument;
            visibility.Clear();
            placements.Clear();
            coordinateSystems.Clear();
            animationPlacements.Clear();
            animationCoordinateSystems.Clear();
            if (cadDocument == null)
            {
                Send("clear");
                SceneCleared?.Invoke(this, EventArgs.Empty);
                return true;
            }

            Send("load", cadDocument.GetProduct()?.RootOccurrence?.Id ?? 0);
            return true;
        }

        public object GetBrowser()
        {
            return browser;
        }

        public void InitBrowser()
        {
            Send("init", IsTestMode);
        }

        public void SetIsTestMode(bool isTestMode)
        {
            IsTestMode = isTestMode;
        }

        public void SyncRendererForTest()
        {
            Send("sync");
        }

        public void FocusRenderer()
        {
            Send("focus");
        }

        public void Dirty()
        {
            // Does nothing while redraw is suspended; the redraw comes later from ResumeRedraw
            // instead.
            if (redrawSuspendCount == 0)
            {
                Send("redraw");
            }
        }

        public void SuspendRedraw()
        {
            redrawSuspendCount++;
        }

        public void ResumeRedraw()
        {
            // Only the call that brings the count back to zero redraws, so two suspends need two
            // resumes. That redraw is sent even if Dirty was never called in between. A resume
            // without a matching suspend does nothing, rather than driving the count negative.
            if (redrawSuspendCount > 0 && --redrawSuspendCount == 0)
            {
                Send("redraw");
            }
        }

        public void Resize(int width, int height)
        {
            Send("resize", width, height);
        }

        public void SetForceRenderDetails(bool force)
        {
            Send("setForceRenderDetails", force);
        }

        public bool HasRootNode()
        {
            return document?.GetProduct()?.RootOccurrence != null;
        }

        public bool IsInScene(int occurrenceId)
        {
            var product = document?.GetProduct();
            // Looks in both the component occurrences and the child occurrences of the product.
            // Ids found through ChildOccurrenceById, which the GDT and overlay text box lookups
            // below also use, therefore count as in scene.
            return product != null && (product.OccurrenceById(occurrenceId) != null || product.ChildOccurrenceById(occurrenceId) != null);
        }

        public bool IsObjectHidden(int objectId)
        {
            EHideFlag flag;
            return visibility.TryGetValue(objectId, out flag) && flag == EHideFlag.Hidden;
        }

        public bool OccurrenceIsDeletedInSceneGraph(int occurrenceId)
        {
            // Without a document this is false, so nothing counts as deleted before a document is
            // set.
            return document != null && !IsInScene(occurrenceId);
        }

        /// <summary>
        /// Appends to the caller's list without clearing it: the root first, then its subtree in
        /// the order GetSubtreeComponentOccurrences yields.
        /// </summary>
        public void GetVisibleOccurrenceIds(List<int> visibleOccurrenceIds)
        {
            var product = document?.GetProduct();
            if (product == null)
            {
                return;
            }

            var root = product.RootOccurrence;
            if (root == null)
            {
                return;
            }

            foreach (var occurrence in new ICadComponentOccurrence[] { root }.Concat(root.GetSubtreeComponentOccurrences()))
            {
                if (!IsObjectHidden(occurrence.Id))
                {
                    visibleOccurrenceIds.Add(occurrence.Id);
                }
            }
        }

        public bool AllObjectsHaveVisibilityState(List<int> occurrenceIds, bool visible)
        {
            // An empty list gives true. With visible true, every id must be unhidden; with visible
            // false, every id must be explicitly hidden.
            return occurrenceIds.All(id => IsObjectHidden(id) != visible);
        }

        public Dictionary<int, EHideFlag> SetObjectVisibility(List<int> entityIds, EHideShowMode visibilityMode, bool suppressAssemblyHighlight)
        {
            // HIDE maps to Hidden and every other mode maps to Visible. Only EntityOnly stops the
            // flag from spreading to the subtree.
            var flag = visibilityMode == EHideShowMode.HIDE ? EHideFlag.Hidden : EHideFlag.Visible;
            var touched = new Dictionary<int, EHideFlag>();
            foreach (int id in entityIds)
            {
                SetVisibility(id, flag, visibilityMode != EHideShowMode.EntityOnly, touched);
            }

            // The keys and values of touched are sent as two lists. They line up because a
            // Dictionary enumerates Keys and Values in the same order.
            Send("setVisibility", touched.Keys.ToList(), touched.Values.Select(v => (int)v).ToList());
            return touched;
        }

        public Dictionary<int, EHideFlag> HideThenShowObjects(List<int> idsToHide, List<int> idsToShow, bool suppressAssemblyHighlight, EHideShowMode showMode)
        {
            var touched = new Dictionary<int, EHideFlag>();
            // Hides run first and always include subtrees, and shows run after them. An id in both
            // lists, or a child of a hidden occurrence that is then shown, therefore ends up
            // visible and is reported once, with the later flag.
            foreach (int id in idsToHide)
            {
                SetVisibility(id, EHideFlag.Hidden, true, touched);
            }

            foreach (int id in idsToShow)
            {
                SetVisibility(id, EHideFlag.Visible, showMode != EHideShowMode.EntityOnly, touched);
            }

            Send("setVisibility", touched.Keys.ToList(), touched.Values.Select(v => (int)v).ToList());
            return touched;
        }

        private void SetVisibility(int id, EHideFlag flag, bool withChildren, Dictionary<int, EHideFlag> touched)
        {
            // The flag is set on id even when the product does not know it. Only a known
            // occurrence spreads the flag to its subtree, and an entry equal to id itself is
            // skipped because it was already set here.
            visibility[id] = flag;
            touched[id] = flag;
            if (!withChildren)
            {
                return;
            }

            var occurrence = document?.GetProduct()?.OccurrenceById(id);
            if (occurrence == null)
            {
                return;
            }

            foreach (var child in occurrence.GetSubtreeComponentOccurrences())
            {
                if (child.Id != id)
                {
                    visibility[child.Id] = flag;
                    touched[child.Id] = flag;
                }
            }
        }

        public void IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(bool include)
        {
            includeBodyOccurrences = include;
            Send("includeBodyOccurrencesWhenShowing", include);
        }

        public int HighlightObject(int objectId, EHighlightMode highlightMode, EHighlightStyle highlightStyle, ICadProduct product)
        {
            // Returns -1 when no product is given or the id is not one of its occurrences, and 0
            // after sending.
            if (product == null || product.OccurrenceById(objectId) == null)
            {
                return -1;
            }

            Send("highlight", new List<int> { objectId }, highlightMode.ToString(), highlightStyle.ToString());
            return 0;
        }

        public int HighlightMultipleObjects(List<int> objectIds, EHighlightMode highlightMode, EHighlightStyle highlightStyle, ICadProduct product)
        {
            // One unknown id rejects the whole batch, and nothing is sent. An empty list passes
            // the check and is sent.
            if (objectIds == null || product == null || objectIds.Any(id => product.OccurrenceById(id) == null))
            {
                return -1;
            }

            Send("highlight", objectIds, highlightMode.ToString(), highlightStyle.ToString());
            return 0;
        }

        public int HighlightFace(int objectId, int facePid, EHighlightMode highlightMode, EHighlightStyle highlightStyle)
        {
            // objectId is checked first, so a call with 0 and -1 returns -1, not -2.
            if (objectId <= 0)
            {
                return -1;
            }

            if (facePid < 0)
            {
                return -2;
            }

            Send("highlightFaces", objectId, new List<int> { facePid }, highlightMode.ToString(), highlightStyle.ToString());
            return 0;
        }

        public int HighlightMultipleFaces(List<int> facePids, EHighlightMode highlightMode, EHighlightStyle highlightStyle)
        {
            if (facePids == null || facePids.Any(pid => pid < 0))
            {
                return -2;
            }

            // The faces are sent with object id 0 because no object is given.
            Send("highlightFaces", 0, facePids, highlightMode.ToString(), highlightStyle.ToString());
            return 0;
        }

        public void SetFlashing(List<int> entityIds, bool flashing)
        {
            Send("setFlashing", entityIds, flashing);
        }

        public ICadGdtOccurrence GetGdtOccurrenceById(int gdtOccurrenceId)
        {
            return document?.GetProduct()?.ChildOccurrenceById(gdtOccurrenceId) as ICadGdtOccurrence;
        }

        public ICadOverlayTextBoxOccurrence GetOverlayTextBoxOccurrenceById(int occurrenceId)
        {
            return document?.GetProduct()?.ChildOccurrenceById(occurrenceId) as ICadOverlayTextBoxOccurrence;
        }

        public Color4f GetColorOfFirstFaceOnPartOccurrence(int occurrenceId)
        {
            var occurrence = document?.GetProduct()?.OccurrenceById(occurrenceId) as ICadPartOccurrence;
            if (occurrence == null)
            {
                return null;
            }

            // An override color on the occurrence wins over the referenced part's dominant color.
            // The result is null when the id is not a part occurrence or when neither color is
            // set.
            return occurrence.OverrideColor ?? occurrence.ReferencedPart?.DominantColor;
        }

        public void RefreshViewColorWithStrength(ICadDocument cadDocument, int occurrenceId, float strength)
        {
            Send("refreshViewColor", occurrenceId, strength);
        }

        public BBox GetBBox(List<int> occurrenceIds)
        {
            // Stays empty when there is no document or none of the parts has a non-empty box.
            var box = new BBox();
            var product = document?.GetProduct();
            if (product == null)
            {
                return box;
            }

            foreach (int id in occurrenceIds)
            {
                var occurrence = product.OccurrenceById(id);
                // Each id contributes itself and its subtree, filtered to part occurrences. An
                // unknown id yields null, which OfType drops.
                foreach (var part in new[] { occurrence }.Concat(occurrence?.GetSubtreeComponentOccurrences() ?? new ICadComponentOccurrence[0]).OfType<ICadPartOccurrence>())
                {
                    var partBox = part.ReferencedPart?.BBox;
                    if (partBox != null && !partBox.IsEmpty())
                    {
                        // All eight corners of the part's box are transformed, so a rotated part
                        // stays enclosed; transforming only Min and Max could miss part of its
                        // extent.
                        var transform = part.GetFullyResolvedTransform();
                        foreach (double x in new[] { partBox.Min.X, partBox.Max.X })
                        {
                            foreach (double y in new[] { partBox.Min.Y, partBox.Max.Y })
                            {
                                foreach (double z in new[] { partBox.Min.Z, partBox.Max.Z })
                                {
                                    box.AddTransformed(x, y, z, transform);
                                }
                            }
                        }
                    }
                }
            }

            return box;
        }

        public void ViewFit()
        {
            Send("viewFit");
        }

        public void ViewFit(List<int> objectIds)
        {
            Send("viewFit", objectIds);
        }
    }
}
