/*
 * Declares what a render view asks of its scene: the document and browser, visibility,
 * highlighting and flashing, placements and coordinate systems, clipping and the box cross
 * section, the camera, render settings and image capture, and the annotation and text box tools.
 * RenderTargetFactory builds the implementation, SceneGraphRenderer, from a Browser. Its
 * annotation tools turn each call into a script call on the browser's scene page. The events run
 * the other way and tell subscribers what changed in the scene.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Render.Implementation.Toolkits
{
    /// <summary>
    /// The scene graph a RenderView draws through: the product's occurrences with their visibility,
    /// placements, highlighting, colors, clipping and camera, and the annotation editing tools.
    /// </summary>
    public interface IRenderer
    {
        /// <summary>Raised when a placement was moved in the scene.</summary>
        event EventHandler PlacementDirty;
        /// <summary>Raised when the box cross section was changed in the scene.</summary>
        event EventHandler BoxCrossSectionDirty;
        /// <summary>Raised when an annotation was added in the scene.</summary>
        event EventHandler AddedAnnotation;
        /// <summary>Raised when an overlay text box was added in the scene.</summary>
        event EventHandler AddedOverlayTextBox;
        /// <summary>Raised when the scene was emptied (its document was taken away).</summary>
        event EventHandler SceneCleared;

        /// <summary>The document the scene shows.</summary>
        ICadScriptDocument Recipe();
        /// <summary>The recipe whose annotations the scene edits.</summary>
        void SetRecipe(ICadScriptDocument recipeDocument);
        /// <summary>Gives the scene its document (null empties it); false when it cannot be shown.</summary>
        bool SetDocument(ICadDocument document);
        /// <summary>
        /// Returns object, so a caller must cast the result to the browser type it works with.
        /// </summary>
        object GetBrowser();
        void InitBrowser();
        void SetIsTestMode(bool isTestMode);
        void SyncRendererForTest();
        void FocusRenderer();
        void Dirty();
        void SuspendRedraw();
        void ResumeRedraw();
        void Resize(int width, int height);
        void SetForceRenderDetails(bool force);
        bool HasRootNode();
        bool IsInScene(int occurrenceId);
        bool IsObjectHidden(int objectId);
        bool OccurrenceIsDeletedInSceneGraph(int occurrenceId);
        void GetVisibleOccurrenceIds(List<int> visibleOccurrenceIds);
        bool AllObjectsHaveVisibilityState(List<int> occurrenceIds, bool visible);
        Dictionary<int, EHideFlag> SetObjectVisibility(List<int> entityIds, EHideShowMode visibilityMode, bool suppressAssemblyHighlight);
        Dictionary<int, EHideFlag> HideThenShowObjects(List<int> idsToHide, List<int> idsToShow, bool suppressAssemblyHighlight, EHideShowMode showMode);
        void IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(bool include);
        int HighlightObject(int objectId, EHighlightMode highlightMode, EHighlightStyle highlightStyle, ICadProduct product);
        int HighlightMultipleObjects(List<int> objectIds, EHighlightMode highlightMode, EHighlightStyle highlightStyle, ICadProduct product);
        int HighlightFace(int objectId, int facePid, EHighlightMode highlightMode, EHighlightStyle highlightStyle);
        int HighlightMultipleFaces(List<int> facePids, EHighlightMode highlightMode, EHighlightStyle highlightStyle);
        void SetFlashing(List<int> entityIds, bool flashing);
        /// <summary>
        /// The annotation corner and leader getters find their annotation through this lookup; a
        /// null result makes them return the zero vector.
        /// </summary>
        ICadGdtOccurrence GetGdtOccurrenceById(int gdtOccurrenceId);
        ICadOverlayTextBoxOccurrence GetOverlayTextBoxOccurrenceById(int occurrenceId);
        Color4f GetColorOfFirstFaceOnPartOccurrence(int occurrenceId);
        void RefreshViewColorWithStrength(ICadDocument document, int occurrenceId, float strength);
        BBox GetBBox(List<int> occurrenceIds);
        void ViewFit();
        void ViewFit(List<int> objectIds);

        void SetPlacements(List<int> entityIds, List<Matrix4x4> matrices);
        List<Matrix4x4> GetPlacements(List<int> entityIds);
        void SetCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices);
        List<Matrix4x4> GetCoordinateSystems(List<int> entityIds);
        void SetAnimationPlacements(List<int> entityIds, List<Matrix4x4> matrices);
        List<Matrix4x4> GetAnimationPlacements(List<int> entityIds);
        void SetAnimationCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices);
        List<Matrix4x4> GetAndResetAnimationCoordinateSystems(List<int> entityIds);
        void ResetPlacement(bool resetCoordinateSystem, int entityId, bool refresh);
        void ResetPlacementMultiple(bool resetCoordinateSystem, List<int> entityIds, bool refresh);
        void RealignCoordinateSystem();
        void EnablePlacementWidget(bool enable);
        void SetPlacementWidgetSize(int sizeInPercent);

        void ShowCrossSectionTool();
        void HideCrossSectionTool();
        bool CrossSectionPlaneIsSelected();
        bool ClippingPlaneIsEnabled(int clippingPlaneIndex);
        void SetClippingPlaneEnabled(int clippingPlaneIndex, bool enabled);
        void SetClippingPlanes(List<Plane3d> clippingPlanes);
        List<Plane3d> GetClippingPlanes();
        void SetCurrentlySelectedClippingPlaneAsPrimary();
        void EnableClippingForSelectedOccurrences(int[] occurrenceIds);
        void DisableClippingForSelectedOccurrences(int[] occurrenceIds);
        void ResetCrossSectionBoundingBox();
        float GetBoxCrossSectionMargin();
        void SetBoxCrossSectionMargin(float margin);
        /// <summary>
        /// The box info carries the index of the primary plane, which SetToCurrentPrimaryPlane uses
        /// to pick a clipping plane's normal; with no box info that method falls back to the z
        /// axis.
        /// </summary>
        BoxClippingPlaneInfo GetBoxClippingPlaneInfo();
        void SetBoxClippingPlaneInfo(BoxClippingPlaneInfo boxClippingPlaneInfo);
        void ClearBoxClippingPlaneInfo();

        Vector3d GetCameraPosition();
        Vector3d GetCameraUpVector();
        Vector3d GetCameraViewDirection();
        float GetCameraTargetDistance();
        float GetCameraWindowSize();
        float GetCameraFieldOfView();
        /// <summary>
        /// Returns a bool and takes both values by ref, so the caller supplies variables that the
        /// implementation may overwrite.
        /// </summary>
        bool HasXYClips(ref float clipX, ref float clipY);
        EViewProjectionMode GetCameraProjectionMode();
        void SetCameraProjectionMode(EViewProjectionMode mode);
        void SetCameraWithSettings(ICameraSettings settings);
        void SetCameraDirect(ICameraSettings settings);
        void SetCameraWithView(INamedView namedView, bool fixedCameraSettings);
        void SetCameraToPlacementAxis(int axis, bool negate);
        int SetDoubleClick(int x, int y, bool negate);
        void SetDefaultCameraMode(ERenderManipulatorMode mode);

        RenderSettings GetRenderSettings();
        void SetRenderSettings(RenderSettings settings);
        RenderMode GetRenderMode();
        void SetRenderMode(RenderMode mode);
        void CompassAxisLabel(string axisLabel, string compassAxisLabel, int axisId);
        void SetBackgroundGradientTopColor(System.Drawing.Color color);
        void SetBackgroundGradientBottomColor(System.Drawing.Color color);
        void SetSelectionColor(System.Drawing.Color color);
        void SetCrossSectionCapColor(System.Drawing.Color color);
        void SetQueryColor(System.Drawing.Color color);
        void SetAssociationColor(System.Drawing.Color color);
        void PrepareSceneGraphStateForImageCapture(bool restoreToDefaultColors, int width, int height, ERenderMode screenMode, System.Drawing.Color backgroundColor, System.Drawing.Color crossSectionCapColor, RenderMode renderModeOverride, bool pmiInFront, ReducedPointFont pointFont, bool removeUndesiredIllustrationLines);
        void RestoreSceneGraphStateAfterImageCapture();

        /// <summary>
        /// A new vector made from the normal last set by SetToCurrentPrimaryPlane or
        /// SetToCurrentCameraPlane; it is (0,0,1) until either of them is called.
        /// </summary>
        Vector3d GetAnnotationPlaneDirection();
        int GetAnnotationStartOccurrenceId();
        /// <summary>
        /// The four text box getters return corners 0 to 3 of the annotation found for the GDT
        /// occurrence. They give a zero vector when the annotation, its text location or its plane
        /// vectors are missing.
        /// </summary>
        Vector3d GetAnnotation3DTextBox0(int gdtOccurrenceId);
        Vector3d GetAnnotation3DTextBox1(int gdtOccurrenceId);
        Vector3d GetAnnotation3DTextBox2(int gdtOccurrenceId);
        Vector3d GetAnnotation3DTextBox3(int gdtOccurrenceId);
        /// <summary>
        /// The annotation's leader line end location, or a zero vector when there is no annotation
        /// or no end location.
        /// </summary>
        Vector3d GetAnnotation3DTextLocationLeaderLineAnchor(int gdtOccurrenceId);
        /// <summary>
        /// Both plane setters store the new normal and send it to the page with the annotation's
        /// published name. The primary plane takes a clipping plane's normal, and the camera plane
        /// takes the reversed view direction.
        /// </summary>
        void SetToCurrentPrimaryPlane(IAnnotation3d annotation3D);
        void SetToCurrentCameraPlane(IAnnotation3d annotation3D);
        /// <summary>
        /// Each of these sends one call without arguments to the page; nothing comes back through
        /// the call itself.
        /// </summary>
        void StartArrowCharmPlacement();
        void StartOverlayTextBoxPlacement();
        /// <summary>
        /// Raises AddedOverlayTextBox from outside the scene; when nothing is subscribed, the call
        /// does nothing.
        /// </summary>
        void FireAddedOverlayTextBox();
        void FirePlacementDirty();
        /// <summary>
        /// Each rich text setter sends setRichTextStyle with a fixed key and the given value, for
        /// example scene.setRichTextStyle("fontSize","12");, in which the size stays a quoted
        /// string.
        /// </summary>
        void SetRichTextStyleFont(string font);
        void SetRichTextStyleFontSize(string size);
        void SetRichTextStyleColor(string color);
        void SetRichTextStyleBold(bool bold);
        void SetRichTextStyleItalic(bool italic);
        void SetRichTextStyleAlignment(string alignment);
        /// <summary>
        /// Each text box setter sends setTextBoxStyle with a fixed key and the string as given, for
        /// example scene.setTextBoxStyle("borderWidth","2");.
        /// </summary>
        void SetTextBoxStyleBoxType(string boxType);
        void SetTextBoxStyleLeaderLineType(string leaderLineType);
        void SetTextBoxStyleBorderWidth(string borderWidth);
        void SetTextBoxStyleBorderColor(string borderColor);
        void SetTextBoxStyleBackgroundColor(string backgroundColor);
    }
}
