/*
 * Declares the contract of a 3D view: camera and projection, entity visibility and highlighting,
 * placement and coordinate-system matrices, clipping planes and box cross sections, and the
 * placing and styling of annotations and overlay text boxes. Callers push state through methods
 * taking entity ids, often with matrix or plane lists, and learn of changes through events.
 * PlacementDirty and ViewColorDirty have matching Is...Dirty properties, and these two and
 * BoxCrossSectionDirty each have a Reset...DirtyFlag method. Redraw and repaint each come as a
 * suspend and resume pair. Each text box and rich text Set...Style method has a matching
 * ...Changed event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The 3D view the workstation draws the product in (Selmevex.Core.Component.UI.Implementation.CommonControls's RenderView): camera, visibility,
    /// highlighting, placements, clipping and annotation editing, and the events it raises.
    /// </summary>
    public interface ICoreRenderer
    {
        /// <summary>
        /// The camera can be set through this property, through SetCameraSettings with a force
        /// flag, or through FastSetCameraSettings, all taking an ICameraSettings.
        /// </summary>
        ICameraSettings CameraSettings { get; set; }
        bool EnableCrossSectionTool { get; set; }
        bool ChangingView { get; set; }
        /// <summary>
        /// Clipping planes are addressed by index here and in SetClippingPlaneEnabled, while
        /// SetClippingPlanes and GetClippingPlanes pass the whole list of Plane3d.
        /// </summary>
        bool ClippingPlaneIsEnabled(int clippingPlaneIndex);
        void SetDirty();
        RenderSettings RenderSettings { get; set; }
        event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The suppressAssemblyHighlight flag and EHideShowMode also appear on HideThenShowObjects,
        /// which takes a list of ids to hide and a list to show in one call.
        /// </summary>
        void ShowOrHideObjects(List<int> entityIds, EHideShowMode visibilityMode, bool suppressAssemblyHighlight);
        void RedrawScene();
        /// <summary>
        /// Its state is read through IsPlacementDirty and cleared with ResetPlacementDirtyFlag.
        /// </summary>
        event EventHandler<EventArgs> PlacementDirty;
        void SetClippingPlaneEnabled(int clippingPlaneIndex, bool enabled);
        void SetCameraToPlacementAxis(int axis, bool negate);
        RenderMode RenderMode { get; set; }
        void ShowAll(int rootOccurrenceId);
        void SetFlashing(List<int> entityIds, bool flashing);
        void SetCameraSettings(ICameraSettings settings, bool force = false);
        void FireViewColorDirty();
        event EventHandler<EntityVisibilityChangedEventArgs> EntityVisibilityChanged;
        event EventHandler<EventArgs> ViewChanged;
        /// <summary>
        /// Placements and coordinate systems are each set from entity ids plus a list of matrices;
        /// GetPlacements and GetCoordinateSystems return matrices for a list of ids.
        /// </summary>
        void SetPlacements(List<int> entityIds, List<Matrix4x4> matrices);
        void SetClippingPlanes(List<Plane3d> clippingPlanes);
        void ResetPlacementAndCoordinateSystems(List<int> entityIds);
        event EventHandler<EventArgs> ViewColorDirty;
        /// <summary>
        /// Paired with ResumeRedraw; SuppressRepaint and ResumeRepaint form a second such pair.
        /// </summary>
        void SuspendRedraw();
        void SetCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices);
        void ResumeRedraw();
        void RefreshViewColorWithStrength(int occurrenceId, float strength);
        void HideThenShowObjects(List<int> idsToHide, List<int> idsToShow, bool suppressAssemblyHighlight, EHideShowMode showMode);
        List<Matrix4x4> GetPlacements(List<int> entityIds);
        void FirePropertyChanged(string propertyName);
        bool EnablePlacementWidgets { get; }
        float AnnotationTextHeight { get; set; }
        event EventHandler<EventArgs> AddedOverlayTextBox;
        event EventHandler<EventArgs> AddedAnnotation;
        void ZoomToSelectionExtents();
        event EventHandler<EventArgs> SnapAnnotationToModelPlaneEvent;
        event EventHandler<EventArgs> SnapAnnotationToCameraPlaneEvent;
        /// <summary>
        /// Carries an int pair, with HideTextBoxStyleEditorEvent as its hiding counterpart; the
        /// rich text editor has the same pair of events.
        /// </summary>
        event EventHandler<Tuple<int, int>> ShowTextBoxStyleEditorEvent;
        event EventHandler<Tuple<int, int>> ShowRichTextStyleEditorEvent;
        void SetupCameraWithView(INamedView namedView, bool fixedCameraSettings);
        /// <summary>
        /// The animation matrices are read back through GetAndResetAnimationPlacements and
        /// GetAndResetAnimationCoordinateSystems, which take ids the same way.
        /// </summary>
        void SetAnimationPlacements(List<int> entityIds, List<Matrix4x4> matrices);
        void SetAnimationCoordinateSystems(List<int> entityIds, List<Matrix4x4> matrices);
        void ResetViewColorDirtyFlag();
        void ResetPlacementDirtyFlag();
        void RefreshSelectedViewOverrideColors();
        event EventHandler<OverlayTextBoxData> PlaceOverlayTextBoxEvent;
        event EventHandler<Tuple<Vector3d, Vector3d>> PlaceArrowCharmEvent;
        event EventHandler HideTextBoxStyleEditorEvent;
        event EventHandler HideRichTextStyleEditorEvent;
        /// <summary>
        /// The GD&amp;T occurrence it returns is the argument type of the annotation point getters,
        /// SetToCurrentPrimaryPlane and SetToCurrentCameraPlane.
        /// </summary>
        ICadGdtOccurrence GetGdtOccurrenceById(int gdtOccurrenceId);
        List<Matrix4x4> GetCoordinateSystems(List<int> entityIds);
        void FastSetCameraSettings(ICameraSettings settings);
        /// <summary>
        /// Carries an annotation with its GD&amp;T occurrence, the same pair the
        /// SetToCurrent...Plane methods take.
        /// </summary>
        event EventHandler<Tuple<IAnnotation3d, ICadGdtOccurrence>> EditAnnotation3DEvent;
        ERenderManipulatorMode DefaultCameraMode { get; set; }
        void ClearBoxClippingPlaneInfo();
        /// <summary>
        /// Carries the text box data with its occurrence, while PlaceOverlayTextBoxEvent carries
        /// the data alone.
        /// </summary>
        event EventHandler<Tuple<OverlayTextBoxData, ICadOverlayTextBoxOccurrence>> BuildOverlayTextBoxEvent;
        event EventHandler<Vector3d> AddAnnotation3DEvent;
        void ZoomToSceneExtents();
        EViewProjectionMode ViewProjectionMode { get; set; }
        event EventHandler<TextBoxStyleLeaderLineTypeEventArgs> TextBoxStyleLeaderLineTypeChanged;
        event EventHandler<TextBoxStyleBoxTypeEventArgs> TextBoxStyleBoxTypeChanged;
        event EventHandler<TextBoxStyleBorderWidthEventArgs> TextBoxStyleBorderWidthChanged;
        event EventHandler<TextBoxStyleBorderColorEventArgs> TextBoxStyleBorderColorChanged;
        event EventHandler<TextBoxStyleBackgroundColorEventArgs> TextBoxStyleBackgroundColorChanged;
        void SuppressRepaint();
        void StartOverlayTextBoxPlacement();
        /// <summary>
        /// PlaceArrowCharmEvent, named for the same placement, carries a pair of Vector3d values.
        /// </summary>
        void StartArrowCharmPlacement();
        void SnapAnnotationToModelPlane();
        void SnapAnnotationToCameraPlane();
        void ShowOpacityTool();
        void ShowColorTool();
        void SetToCurrentPrimaryPlane(IAnnotation3d annotation3D, ICadGdtOccurrence cadGdtOccurrence);
        void SetToCurrentCameraPlane(IAnnotation3d annotation3D, ICadGdtOccurrence cadGdtOccurrence);
        /// <summary>
        /// Text box style values pass as strings; among the rich text setters only italic and bold
        /// take a bool.
        /// </summary>
        void SetTextBoxStyleLeaderLineType(string leaderLineType);
        void SetTextBoxStyleBoxType(string boxType);
        void SetTextBoxStyleBorderWidth(string borderWidth);
        void SetTextBoxStyleBorderColor(string borderColor);
        void SetTextBoxStyleBackgroundColor(string backgroundColor);
        void SetRichTextStyleItalic(bool italic);
        void SetRichTextStyleFontSize(string size);
        void SetRichTextStyleFont(string font);
        void SetRichTextStyleColor(string color);
        void SetRichTextStyleBold(bool bold);
        void SetRichTextStyleAlignment(string alignment);
        /// <summary>
        /// The only setter for the read-only EnablePlacementWidgets property.
        /// </summary>
        void SetEnablePlacementWidgets(bool enableWidget);
        void SetCurrentlySelectedClippingPlaneAsPrimary();
        /// <summary>
        /// The only setter for the read-only BoxCrossSectionMargin property.
        /// </summary>
        void SetBoxCrossSectionMargin(float margin);
        /// <summary>
        /// Box clipping info is set from a named view, read with GetBoxClippingPlaneInfo and
        /// removed with ClearBoxClippingPlaneInfo.
        /// </summary>
        void SetBoxCrossSectionClippingPlaneInfo(INamedView namedView);
        event EventHandler<RichTextStyleItalicEventArgs> RichTextStyleItalicChanged;
        event EventHandler<RichTextStyleFontSizeEventArgs> RichTextStyleFontSizeChanged;
        event EventHandler<RichTextStyleFontEventArgs> RichTextStyleFontChanged;
        event EventHandler<RichTextStyleColorEventArgs> RichTextStyleColorChanged;
        event EventHandler<RichTextStyleBoldEventArgs> RichTextStyleBoldChanged;
        event EventHandler<RichTextStyleAlignmentEventArgs> RichTextStyleAlignmentChanged;
        void ResumeRepaint();
        void ResetPlacement(List<int> entityIds);
        void ResetCrossSectionBoundingBox();
        void ResetBoxCrossSectionDirtyFlag();
        void RealignCoordinateSystem();
        event EventHandler<MatrixEventArgs> PlacementWidgetMoved;
        bool IsViewColorDirty { get; }
        bool IsPlacementDirty { get; }
        void IncludeBodyOccurrencesWithPartOccurrencesWhenApplyingShow(bool includeBodyOccurrencesWithPartOccurrences);
        float HotkeyOpacity { get; set; }
        void HighlightSelectionMultipleObjects(List<int> objectIds, EHighlightMode highlightMode);
        /// <summary>
        /// Write-only: the renderer receives a callback taking a selection and a highlight mode,
        /// and callers cannot read it back.
        /// </summary>
        System.Action<IBasicSelection, Selmevex.Core.Framework.Utility.EHighlightMode> HighlightSelection { set; }
        /// <summary>
        /// Query highlighting has its own clear call, ClearQueryHighlighting.
        /// </summary>
        void HighlightQueryMultipleObjects(List<int> objectIds, EHighlightMode highlightMode);
        void HighlightMultipleFaces(List<int> ofids, EHighlightMode inHighlightMode);
        bool HasRootNode { get; }
        List<Plane3d> GetClippingPlanes();
        Vector3d GetCameraUpVector();
        BoxClippingPlaneInfo GetBoxClippingPlaneInfo();
        BBox GetBoundingBox(List<int> occurrenceIds);
        Vector3d GetAnnotationPlaneDirection();

        /// <summary>The occurrence a new annotation is being placed on.</summary>
        int GetAnnotationOccurrenceId();
        /// <summary>
        /// These five getters each return one Vector3d for a GD&amp;T occurrence: the leader line
        /// anchor and four text box points numbered 0 to 3.
        /// </summary>
        Vector3d GetAnnotation3DTextLocationLeaderLineAnchor(ICadGdtOccurrence gdtOccurrence);
        Vector3d GetAnnotation3DTextBox3(ICadGdtOccurrence gdtOccurrence);
        Vector3d GetAnnotation3DTextBox2(ICadGdtOccurrence gdtOccurrence);
        Vector3d GetAnnotation3DTextBox1(ICadGdtOccurrence gdtOccurrence);
        Vector3d GetAnnotation3DTextBox0(ICadGdtOccurrence gdtOccurrence);
        List<Matrix4x4> GetAndResetAnimationPlacements(List<int> entityIds);
        List<Matrix4x4> GetAndResetAnimationCoordinateSystems(List<int> entityIds);
        /// <summary>
        /// Unlike most calls here, these two take no ids, so the items they act on come from state
        /// the renderer holds.
        /// </summary>
        void EnableClippingForSelectedItems();
        void DisableClippingForSelectedItems();
        bool CrossSectionPlaneIsSelected { get; }
        void ClearQueryHighlighting();
        ICameraSettingsFactory CameraSettingsFactory { get; set; }
        float BoxCrossSectionMargin { get; }
        event EventHandler<EventArgs> BoxCrossSectionDirty;
        /// <summary>
        /// Answers one question for all the given ids, with visible choosing whether shown or
        /// hidden is tested.
        /// </summary>
        bool AllObjectsHaveVisibilityState(List<int> occurrenceIds, bool visible);
    }
}
