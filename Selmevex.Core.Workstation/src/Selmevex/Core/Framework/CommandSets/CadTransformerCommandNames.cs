/*
 * Holds command names as compile-time string constants, so callers can refer to a command through
 * a checked member rather than retyping the literal. Because the members are const, each value is
 * copied into every assembly that uses it when that assembly is built. Changing a value therefore
 * means rebuilding those users, or they go on sending the old string. Almost every value equals
 * its member name, so a name seen at run time can be traced by searching for the identifier. The
 * exceptions are the two all-sequences visibility members and the 3D primitive plug-in member.
 */
namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// These are command name constants that can be substituted for string literals.
    /// </summary>
    public static class CadTransformerCommandNames
    {
        //These commands are defined in multiple written programs and therefore are not CoreIDE specific

        #region Instance View Commands
        public const string GoToCameraPosition = "GoToCameraPosition";
        /// <summary>
        /// Visibility is named as separate Show and Hide strings rather than one toggle name with a
        /// flag. The same pairing recurs below for panels, grid columns, views, queries, annotation
        /// settings and viewers.
        /// </summary>
        public const string ShowInstance = "ShowInstance";
        public const string HideInstance = "HideInstance";
        public const string ShowAll = "ShowAll";
        public const string Isolate = "Isolate";
        public const string Color = "Color";
        public const string ClearColor = "ClearColor";
        public const string Opacity = "Opacity";
        public const string Flash = "Flash";
        public const string SelectAllOccurrences = "SelectAllOccurrences";
        public const string InvertSelection = "InvertSelection";
        #endregion

        #region File Commands
        /// <summary>
        /// Clear names exist for four actions. Apply-side names for reorganize and tessellation
        /// appear in their own regions further down, and ChangeAttributes stands alone in its
        /// region.
        /// </summary>
        public const string OpenProject = "OpenProject";
        public const string ClearReorganizeAction = "ClearReorganizeAction";
        public const string ClearChangeAttributesAction = "ClearChangeAttributesAction";
        public const string ClearTessellateAndFacesActions = "ClearTessellateAndFacesActions";
        public const string ClearAddAnnotationsAction = "ClearAddAnnotationsAction";

        /// <summary>
        /// Refresh comes in three scopes: everything, the import side only, or the export side
        /// only.
        /// </summary>
        public const string RefreshAll = "RefreshAll";
        public const string RefreshImport = "RefreshImport";
        public const string RefreshExport = "RefreshExport";
        /// <summary>
        /// Import and export are named separately, so each direction has its own command string.
        /// </summary>
        public const string ImportFile = "ImportFile";
        public const string ExportFile = "ExportFile";
        public const string SaveProject = "SaveProject";
        public const string SaveProjectAs = "SaveProjectAs";
        public const string NewProject = "NewProject";

        public const string DeployAutomationRecipe = "DeployAutomationRecipe";
        #endregion

        #region 3d View Commands
        /// <summary>
        /// The two render styles and the three camera modes are each distinct names. Selecting one
        /// is a separate command, not a parameter of a shared one.
        /// </summary>
        public const string ViewWireframe = "ViewWireframe";
        public const string ViewShaded = "ViewShaded";
        public const string DollyCameraMode = "DollyCameraMode";
        public const string PanCameraMode = "PanCameraMode";
        public const string RotateCameraMode = "RotateCameraMode";
        public const string ZoomToExtents = "ZoomToExtents";
        #endregion

        #region ViewToggle Commands
        /// <summary>
        /// Each panel has its own Hide and Show pair. ShowFindWindow has no Hide partner in this
        /// class.
        /// </summary>
        public const string HideProductStructure = "HideProductStructure";
        public const string ShowProductStructure = "ShowProductStructure";
        public const string HideWorkspace = "HideWorkspace";
        public const string ShowWorkspace = "ShowWorkspace";
        public const string HideTransformationInspector = "HideTransformationInspector";
        public const string ShowTransformationInspector = "ShowTransformationInspector";
        public const string ShowFindWindow = "ShowFindWindow";
        #endregion

        #region Reorganize Action Commands
        /// <summary>
        /// ApplyReorganizeAction pairs with ClearReorganizeAction in the file region.
        /// </summary>
        public const string ApplyReorganizeAction = "ApplyReorganizeAction";
        #endregion

        #region Product Structure Commands
        /// <summary>
        /// ShowAllEntities is a different string from ShowAll in the instance view region, so
        /// anything matching on the value must keep the two apart.
        /// </summary>
        public const string ShowAllEntities = "ShowAllEntities";
        public const string HideDeletedEntities = "HideDeletedEntities";
        public const string HideHiddenEntities = "HideHiddenEntities";
        #endregion

        #region ChangeAttributes Action Commands
        public const string ChangeAttributes = "ChangeAttributes";
        #endregion

        #region Tessellation & Faces Action Commands
        public const string ApplyTessellationAction = "ApplyTessellationAction";
        #endregion

        #region General Commands
        /// <summary>
        /// PasteDeepFromClipboard and PasteFromClipboard are separate values, so the deep and plain
        /// paste variants are separate commands.
        /// </summary>
        public const string SelectAll = "SelectAll";
        public const string CopyToClipboard = "CopyToClipboard";
        public const string CutToClipboard = "CutToClipboard";
        public const string PasteDeepFromClipboard = "PasteDeepFromClipboard";
        public const string PasteFromClipboard = "PasteFromClipboard";
        #endregion

        #region Occurrence Grid Column Commands
        /// <summary>
        /// Each occurrence grid column gets a Hide/Show pair. Adding a column here means adding
        /// both names.
        /// </summary>
        public const string HidePolygonsColumn = "HidePolygonsColumn";
        public const string ShowPolygonsColumn = "ShowPolygonsColumn";

        public const string HideFacesColumn = "HideFacesColumn";
        public const string ShowFacesColumn = "ShowFacesColumn";

        public const string HideUseCountColumn = "HideUseCountColumn";
        public const string ShowUseCountColumn = "ShowUseCountColumn";
        #endregion

        #region Selection Commands
        /// <summary>
        /// ClearSelection is distinct from DeselectAssemblies further down, which has its own
        /// value.
        /// </summary>
        public const string ClearSelection = "ClearSelection";
        #endregion

        #region Attribute Commands
        /// <summary>
        /// RemoveAttributes and AddUpdateAttributesInRecipe are separate from ChangeAttributes
        /// above, so each is its own command.
        /// </summary>
        public const string ShowAttributeEditor = "ShowAttributeEditor";
        public const string RemoveAttributes = "RemoveAttributes";
        public const string AddUpdateAttributesInRecipe = "AddUpdateAttributesInRecipe";
        #endregion

        #region Annotation Visibility Commands
        /// <summary>
        /// Unlike the panel pairs above, these list Show before Hide. Order within a region has no
        /// effect on the values.
        /// </summary>
        public const string ShowViews = "ShowViews";
        public const string HideViews = "HideViews";
        public const string ToggleViewAsDefault = "ToggleViewAsDefault";
        public const string ApplyAnnotationChanges = "ApplyAnnotationChanges";
        public const string UpdateView = "UpdateView";
        #endregion

        #region Append CADences Commands
        public const string SelectSimilarComponents = "SelectSimilarComponents";
        #endregion

        #region Placement Commands
        /// <summary>
        /// Three resets of different reach: all placement, placement alone, and placement together
        /// with coordinate systems.
        /// </summary>
        public const string ResetAllPlacement = "ResetAllPlacement";
        public const string ResetPlacement = "ResetPlacement";
        public const string ResetPlacementAndCoordinateSystems = "ResetPlacementAndCoordinateSystems";
        #endregion

        #region Cutting Plane Commands
        /// <summary>
        /// Clipping is enabled and disabled per selected item through two names, separate from the
        /// primary-plane and bounding-box commands.
        /// </summary>
        public const string ResetCrossSectionBoundingBox = "ResetCrossSectionBoundingBox";
        public const string SetAsPrimaryClippingPlane = "SetAsPrimaryClippingPlane";
        public const string DisableClippingForSelectedItems = "DisableClippingForSelectedItems";
        public const string EnableClippingForSelectedItems = "EnableClippingForSelectedItems";
        #endregion

        #region CoordinateSystem Commands
        public const string RealignCoordinateSystem = "RealignCoordinateSystem";
        #endregion

        #region Widget Commands
        public const string EnablePlacementWidgets = "EnablePlacementWidgets";
        public const string DisablePlacementWidgets = "DisablePlacementWidgets";
        #endregion

        #region Camera Commands
        /// <summary>
        /// Perspective and parallel projection are two separate names rather than one toggle.
        /// </summary>
        public const string ViewPerspective = "ViewPerspective";
        public const string ViewParallel = "ViewParallel";
        #endregion

        #region Product Structure Commands (additions)
        /// <summary>
        /// This region repeats the Product Structure label, but its values do not overlap with the
        /// earlier region's. Regions only group the source and do not change any value.
        /// </summary>
        public const string SelectAllPlacedOccurrencesInView = "SelectAllPlacedOccurrencesInView";
        public const string SelectAllHiddenEntitiesInView = "SelectAllHiddenEntitiesInView";
        #endregion

        #region Animation Sequence Commands
        public const string UpdateAnimationFrame = "UpdateAnimationFrame";
        #endregion

        #region Orthographic Camera Angle Commands
        /// <summary>
        /// Six names, one for each signed axis direction.
        /// </summary>
        public const string PositiveXAxis = "PositiveXAxis";
        public const string NegativeXAxis = "NegativeXAxis";
        public const string PositiveYAxis = "PositiveYAxis";
        public const string NegativeYAxis = "NegativeYAxis";
        public const string PositiveZAxis = "PositiveZAxis";
        public const string NegativeZAxis = "NegativeZAxis";
        #endregion

        #region Annotation Settings Commands
        /// <summary>
        /// Besides the annotation settings pair, this region holds several animation frame
        /// commands. Grouping by region does not bind a name to a feature, so callers must go by
        /// the value.
        /// </summary>
        public const string ShowAnnotationSettings = "ShowAnnotationSettings";
        public const string HideAnnotationSettings = "HideAnnotationSettings";
        public const string InsertDuplicateAnimationFrame = "InsertDuplicateAnimationFrame";
        public const string GoToAnimationFrameCamera = "GoToAnimationFrameCamera";

        /// <summary>
        /// Movers, hiders and showers each get their own selection name.
        /// </summary>
        public const string SelectAnimationFrameMovers = "SelectAnimationFrameMovers";
        public const string SelectAnimationFrameHiders = "SelectAnimationFrameHiders";
        public const string SelectAnimationFrameShowers = "SelectAnimationFrameShowers";

        public const string DeselectAssemblies = "DeselectAssemblies";
        #endregion

        #region Automatic Stereo-3D Commands
        public const string ResetView = "ResetView";
        #endregion

        #region Animation Query Commands
        /// <summary>
        /// The query commands are split by other entries. ViewImportExportReports, the annotation
        /// snapping names and the sequence visibility names sit between AddQuery and DeleteQuery.
        /// </summary>
        public const string AddQuery = "AddQuery";
        public const string UpdateQuery = "UpdateQuery";
        public const string RenameQuery = "RenameQuery";
        public const string ViewImportExportReports = "ViewImportExportReports";


        public const string SnapAnnotationToCameraPlane = "SnapAnnotationToCameraPlane";
        public const string SnapAnnotationToModelPlane = "SnapAnnotationToModelPlane";
        public const string MakeVisibleInAnimationSequence = "MakeVisibleInAnimationSequence";
        public const string MakeHiddenInAnimationSequence = "MakeHiddenInAnimationSequence";
        /// <summary>
        /// The value carries a Trans_ prefix that the member name lacks. Anything matching on the
        /// raw string must use the prefixed form, not the identifier.
        /// </summary>
        public const string MakeVisibleInAllAnimationSequences = "Trans_MakeVisibleInAllAnimationSequences";  // Temporarily "Trans_" to avoid moving the menu items to be cminted.
        /// <summary>
        /// Same prefix mismatch as the line above. The string differs from the member name.
        /// </summary>
        public const string MakeHiddenInAllAnimationSequences = "Trans_MakeHiddenInAllAnimationSequences";    // Temporarily "Trans_" to avoid moving the menu items to be cminted.

        /// <summary>
        /// Queries are shown and hidden through two scopes, the general list and the per-view list,
        /// each with its own pair.
        /// </summary>
        public const string DeleteQuery = "DeleteQuery";
        public const string ReorderQueries = "ReorderQueries";
        public const string ShowQueries = "ShowQueries";
        public const string HideQueries = "HideQueries";
        public const string ShowViewQueries = "ShowViewQueries";
        public const string HideViewQueries = "HideViewQueries";
        #endregion
        
        #region Inspection Commands
        /// <summary>
        /// Characteristic commands cover add, delete, assign and split. The plan-level commands
        /// clear the plan or its generation action, or apply generation to a query.
        /// </summary>
        public const string AddInspectionCharacteristic = "AddInspectionCharacteristic";
        public const string DeleteInspectionCharacteristic = "DeleteInspectionCharacteristic";
        public const string AssignToInspectionCharacteristic = "AssignToInspectionCharacteristic";
        public const string SplitInspectionCharacteristic = "SplitInspectionCharacteristic";
        public const string ClearInspectionPlan = "ClearInspectionPlan";
        public const string ClearGenerateInspectionCharacteristicAction = "ClearGenerateInspectionCharacteristicAction";
        public const string ApplyInspectionPlanGenerationToQuery = "ApplyInspectionPlanGenerationToQuery";
        #endregion

        #region View Options Commands
        /// <summary>
        /// ExportToMBEWeb is grouped with the viewer toggles, but it is a single action with no
        /// Show/Hide pairing.
        /// </summary>
        public const string ExportToMBEWeb = "ExportToMBEWeb";

        public const string Show3D = "Show3D";
        public const string Hide3D = "Hide3D";

        public const string ShowTableViewer = "ShowTableViewer";
        public const string HideTableViewer = "HideTableViewer";

        public const string ShowDocumentViewer = "ShowDocumentViewer";
        public const string HideDocumentViewer = "HideDocumentViewer";

        public const string ShowDocumentStructure = "ShowDocumentStructure";
        public const string HideDocumentStructure = "HideDocumentStructure";
        #endregion

        #region Plug-In Commands
        /// <summary>
        /// Adding and refreshing plug-ins are separate names.
        /// </summary>
        public const string AddPlugIns = "AddPlugIns";
        public const string RefreshPlugIns = "RefreshPlugIns";
        /// <summary>
        /// The value ends in Command while the member ends in Cmd. Lookups by string must use the
        /// full spelling.
        /// </summary>
        public const string Add3DPrimitiveCmd = "Add3DPrimitiveCommand";
        #endregion Plug-In Commands

        /// <summary>
        /// This entry sits outside every region. That changes nothing, since only the value is
        /// used.
        /// </summary>
        public const string ApplyOpacityPreference = "ApplyOpacityPreference";
    }
}
