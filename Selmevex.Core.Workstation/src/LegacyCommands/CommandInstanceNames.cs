/*
 * Collects string constants that name command instances, so callers share one spelling instead of
 * repeating literals. Most values repeat their identifier exactly, and a comment marks the query
 * names whose strings differ. Because the members are const, each string is copied into every
 * compiled caller, and a changed value takes effect only in assemblies rebuilt against this class.
 * The values are plain strings, the same type that ICadBaseController takes as an instance name
 * when adding or looking up a command instance.
 */
using System;

namespace Selmevex.Core.Workstation.LegacyCommands
{
   /// <summary>
   /// Static and holding only const fields, the class has no state, needs no instance and has no
   /// initialization order to respect.
   /// </summary>
   public static class CommandInstanceNames
   {
      /// <summary>
      /// The order of the fields carries no meaning, because const members are referenced by name;
      /// the grouping only keeps related names together.
      /// </summary>
      public const String Trans_GoToCameraPosition = "Trans_GoToCameraPosition";
      public const String Trans_OpenProject = "Trans_OpenProject";
      public const String Trans_RefreshAll = "Trans_RefreshAll";
      /// <summary>
      /// The import and export refreshes have their own strings, separate from Trans_RefreshAll, so
      /// code that compares by value to one of the three does not match the other two.
      /// </summary>
      public const String Trans_RefreshImport = "Trans_RefreshImport";
      public const String Trans_RefreshExport = "Trans_RefreshExport";
      public const String Trans_ImportFile = "Trans_ImportFile";
      public const String Trans_ExportFile = "Trans_ExportFile";
      public const String Trans_SaveProject = "Trans_SaveProject";
      public const String Trans_SaveProjectAs = "Trans_SaveProjectAs";
      public const String Trans_NewProject = "Trans_NewProject";
      public const String Trans_DeployAutomationRecipe = "Trans_DeployAutomationRecipe";
      public const String Trans_ZoomToExtents = "Trans_ZoomToExtents";
      /// <summary>
      /// Each panel gets a Hide constant and a Show constant rather than a single toggle name, so
      /// code that switches a panel must choose the matching member of the pair.
      /// </summary>
      public const String Trans_HideProductStructure = "Trans_HideProductStructure";
      public const String Trans_ShowProductStructure = "Trans_ShowProductStructure";
      public const String Trans_HideDeploymentSettings = "Trans_HideDeploymentSettings";
      public const String Trans_ShowDeploymentSettings = "Trans_ShowDeploymentSettings";
      public const String Trans_HideTransformationInspector = "Trans_HideTransformationInspector";
      public const String Trans_ShowTransformationInspector = "Trans_ShowTransformationInspector";
      public const String Trans_ShowFindWindow = "Trans_ShowFindWindow";
      /// <summary>
      /// These three entity-visibility names share no common prefix beyond Trans_, so they cannot
      /// be picked out as a group by prefix matching.
      /// </summary>
      public const String Trans_ShowAllEntities = "Trans_ShowAllEntities";
      public const String Trans_HideDeletedEntities = "Trans_HideDeletedEntities";
      public const String Trans_HideHiddenEntities = "Trans_HideHiddenEntities";
      public const String Trans_ShowInstance = "Trans_ShowInstance";
      public const String Trans_HideInstance = "Trans_HideInstance";
      public const String Trans_ShowAll = "Trans_ShowAll";
      public const String Trans_Isolate = "Trans_Isolate";
      /// <summary>
      /// Apply and clear operations use distinct strings, for example Trans_ApplyFlash and
      /// Trans_ClearFlash, so each direction is a separate instance name.
      /// </summary>
      public const String Trans_Color = "Trans_Color";
      public const String Trans_ClearColor = "Trans_ClearColor";
      public const String Trans_Opacity = "Trans_Opacity";
      public const String Trans_ApplyFlash = "Trans_ApplyFlash";
      public const String Trans_ClearFlash = "Trans_ClearFlash";
      public const String Trans_SelectAllOccurrences = "Trans_SelectAllOccurrences";
      public const String Trans_InvertSelection = "Trans_InvertSelection";
      /// <summary>
      /// The Context_ segment is part of each of these five strings, so a name built from the bare
      /// operation, such as Trans_CreateAssembly, would not match any of them.
      /// </summary>
      public const String Trans_Context_CreateAssembly = "Trans_Context_CreateAssembly";
      public const String Trans_Context_DeepCopyInPlace = "Trans_Context_DeepCopyInPlace";
      public const String Trans_Context_CollapseAssembly = "Trans_Context_CollapseAssembly";
      public const String Trans_Context_UncollapseAssembly = "Trans_Context_UncollapseAssembly";
      public const String Trans_Context_ApplyDeleteAction = "Trans_Context_ApplyDeleteAction";
      /// <summary>
      /// Like Context_, the DragAndDrop_ segment is part of the stored string and must appear in
      /// any lookup.
      /// </summary>
      public const String Trans_DragAndDrop_Reorganize = "Trans_DragAndDrop_Reorganize";
      /// <summary>
      /// The Inspector_ and Workspace_ ChangeAttributes names share the operation but differ in
      /// their strings, so they name separate entries.
      /// </summary>
      public const String Trans_Inspector_ApplyReorganizeAction = "Trans_Inspector_ApplyReorganizeAction";
      public const String Trans_Inspector_ApplyChangeAttributes = "Trans_Inspector_ApplyChangeAttributes";
      public const String Trans_Workspace_ApplyChangeAttributes = "Trans_Workspace_ApplyChangeAttributes";
      public const String Trans_Inspector_ApplyTessellationAction = "Trans_Inspector_ApplyTessellationAction";
      public const String Trans_Inspector_ApplyAnnotationChanges = "Trans_Inspector_ApplyAnnotationChanges";
      /// <summary>
      /// The clear names do not all mirror the apply names above. Inspector_ is absent from them,
      /// while Workspace_ is kept on Trans_Workspace_ClearChangeAttributesAction, so neither side
      /// can be derived from the other by string editing.
      /// </summary>
      public const String Trans_ClearReorganizeAction = "Trans_ClearReorganizeAction";
      public const String Trans_ClearChangeAttributesAction = "Trans_ClearChangeAttributesAction";
      public const String Trans_Workspace_ClearChangeAttributesAction = "Trans_Workspace_ClearChangeAttributesAction";
      public const String Trans_ClearTessellateAndFacesActions = "Trans_ClearTessellateAndFacesActions";
      public const String Trans_ClearAddAnnotationsAction = "Trans_ClearAddAnnotationsAction";
      public const String Trans_ClearAddOverlayTextBoxAction = "Trans_ClearAddOverlayTextBoxAction";
      /// <summary>
      /// The two paste names differ only by the Deep segment. Prefix matching on Trans_Paste would
      /// hit both, so only exact comparison tells them apart.
      /// </summary>
      public const String Trans_SelectAll = "Trans_SelectAll";
      public const String Trans_CopyToClipboard = "Trans_CopyToClipboard";
      public const String Trans_CutToClipboard = "Trans_CutToClipboard";
      public const String Trans_PasteDeepFromClipboard = "Trans_PasteDeepFromClipboard";
      public const String Trans_PasteFromClipboard = "Trans_PasteFromClipboard";
      /// <summary>
      /// The three columns each have a Hide and a Show constant, six in all, matching the paired
      /// pattern used for the panels.
      /// </summary>
      public const String Trans_HidePolygonsColumn = "Trans_HidePolygonsColumn";
      public const String Trans_ShowPolygonsColumn = "Trans_ShowPolygonsColumn";
      public const String Trans_HideFacesColumn = "Trans_HideFacesColumn";
      public const String Trans_ShowFacesColumn = "Trans_ShowFacesColumn";
      public const String Trans_HideUseCountColumn = "Trans_HideUseCountColumn";
      public const String Trans_ShowUseCountColumn = "Trans_ShowUseCountColumn";
      public const String Trans_ClearSelection = "Trans_ClearSelection";
      public const String Trans_ShowAttributeEditor = "Trans_ShowAttributeEditor";
      public const String Trans_RemoveSelectedDataConnector = "Trans_RemoveSelectedDataConnector";
      public const String Trans_AddUpdateAttributes = "Trans_AddUpdateAttributes";
      /// <summary>
      /// The view names mix a Show and Hide pair with a toggle and an update, so not every view
      /// operation comes in a matched pair.
      /// </summary>
      public const String Trans_ShowViews = "Trans_ShowViews";
      public const String Trans_HideViews = "Trans_HideViews";
      public const String Trans_ToggleViewAsDefault = "Trans_ToggleViewAsDefault";
      public const String Trans_UpdateView = "Trans_UpdateView";
      public const String Trans_SelectSimilarComponents = "Trans_SelectSimilarComponents";
      public const String Trans_PlacePrecisely = "Trans_PlacePrecisely";
      /// <summary>
      /// Trans_ResetPlacement is a prefix of Trans_ResetPlacementAndCoordinateSystems, so a
      /// starts-with check on the shorter name would also match the longer one; exact comparison is
      /// needed.
      /// </summary>
      public const String Trans_ResetAllPlacement = "Trans_ResetAllPlacement";
      public const String Trans_ResetPlacement = "Trans_ResetPlacement";
      public const String Trans_ResetPlacementAndCoordinateSystems = "Trans_ResetPlacementAndCoordinateSystems";
      public const String Trans_ResetCrossSectionBoundingBox = "Trans_ResetCrossSectionBoundingBox";
      /// <summary>
      /// There is one clipping-plane name plus an enable and a disable name for selected items,
      /// each with its own string.
      /// </summary>
      public const String Trans_SetAsPrimaryClippingPlane = "Trans_SetAsPrimaryClippingPlane";
      public const String Trans_DisableClippingForSelectedItems = "Trans_DisableClippingForSelectedItems";
      public const String Trans_EnableClippingForSelectedItems = "Trans_EnableClippingForSelectedItems";
      public const String Trans_RealignCoordinateSystem = "Trans_RealignCoordinateSystem";
      /// <summary>
      /// The camera-plane and model-plane snap names differ only in their final word, so they must
      /// be compared in full.
      /// </summary>
      public const String Trans_SnapAnnotationToCameraPlane = "Trans_SnapAnnotationToCameraPlane";
      public const String Trans_SnapAnnotationToModelPlane = "Trans_SnapAnnotationToModelPlane";
      public const String Trans_TogglePlacementWidgets = "Trans_TogglePlacementWidgets";
      public const String Trans_SelectAllPlacedOccurrencesInView = "Trans_SelectAllPlacedOccurrencesInView";
      public const String Trans_SelectAllHiddenEntitiesInView = "Trans_SelectAllHiddenEntitiesInView";
      public const String Trans_UpdateAnimationFrame = "Trans_UpdateAnimationFrame";
      /// <summary>
      /// There are six axis names, a positive and a negative one for each of X, Y and Z, each
      /// written out in full in its value.
      /// </summary>
      public const String Trans_PositiveXAxis = "Trans_PositiveXAxis";
      public const String Trans_NegativeXAxis = "Trans_NegativeXAxis";
      public const String Trans_PositiveYAxis = "Trans_PositiveYAxis";
      public const String Trans_NegativeYAxis = "Trans_NegativeYAxis";
      public const String Trans_PositiveZAxis = "Trans_PositiveZAxis";
      public const String Trans_NegativeZAxis = "Trans_NegativeZAxis";
      public const String Trans_ShowAnnotationSettings = "Trans_ShowAnnotationSettings";
      public const String Trans_HideAnnotationSettings = "Trans_HideAnnotationSettings";
      /// <summary>
      /// The animation frame names share the AnimationFrame segment, but it sits in different
      /// positions, such as Trans_InsertDuplicateAnimationFrame and
      /// Trans_SelectAnimationFrameMovers, so it cannot be used as a fixed prefix.
      /// </summary>
      public const String Trans_InsertDuplicateAnimationFrame = "Trans_InsertDuplicateAnimationFrame";
      public const String Trans_GoToAnimationFrameCamera = "Trans_GoToAnimationFrameCamera";
      public const String Trans_SelectAnimationFrameMovers = "Trans_SelectAnimationFrameMovers";
      public const String Trans_SelectAnimationFrameHiders = "Trans_SelectAnimationFrameHiders";
      public const String Trans_SelectAnimationFrameShowers = "Trans_SelectAnimationFrameShowers";
      public const String Trans_DeselectAssemblies = "Trans_DeselectAssemblies";
      public const String Trans_ResetView = "Trans_ResetView";
      public const String Trans_ResetAnimationFrameView = "Trans_ResetAnimationFrameView";
      /// <summary>
      /// The string here is Trans_AddQuery, not the identifier's Trans_AddRecipeQuery. Anything
      /// that stores or compares instance names sees only the string value.
      /// </summary>
      public const String Trans_AddRecipeQuery = "Trans_AddQuery";
      /// <summary>
      /// Unlike the recipe query above, the view query's value matches its identifier.
      /// </summary>
      public const String Trans_AddViewQuery = "Trans_AddViewQuery";
      public const String Trans_UpdateQuery = "Trans_UpdateQuery";
      /// <summary>
      /// As with the add entry, the value is Trans_RenameQuery, without the Recipe segment that the
      /// identifier carries.
      /// </summary>
      public const String Trans_RenameRecipeQuery = "Trans_RenameQuery";
      public const String Trans_ViewImportExportReports = "Trans_ViewImportExportReports";
      public const String Trans_MakeVisibleInAnimationSequence = "MakeVisibleInAnimationSequence";
      public const String Trans_MakeHiddenInAnimationSequence = "Trans_MakeHiddenInAnimationSequence";
      /// <summary>
      /// The all-sequences forms are separate constants from the single-sequence ones. Code acting
      /// on every sequence must use these names, not the single-sequence ones.
      /// </summary>
      public const String Trans_MakeVisibleInAllAnimationSequences = "Trans_MakeVisibleInAllAnimationSequences";
      public const String Trans_MakeHiddenInAllAnimationSequences = "Trans_MakeHiddenInAllAnimationSequences";
      /// <summary>
      /// The query management names cover delete, reorder and two Show and Hide pairs, one for
      /// queries and one for view queries.
      /// </summary>
      public const String Trans_DeleteQuery = "Trans_DeleteQuery";
      public const String Trans_ReorderQueries = "Trans_ReorderQueries";
      public const String Trans_ShowQueries = "Trans_ShowQueries";
      public const String Trans_HideQueries = "Trans_HideQueries";
      public const String Trans_ShowViewQueries = "Trans_ShowViewQueries";
      public const String Trans_HideViewQueries = "Trans_HideViewQueries";
      /// <summary>
      /// The inspection names share the InspectionCharacteristic or InspectionPlan wording but not
      /// a common prefix, so they must be referenced individually.
      /// </summary>
      public const String Trans_AddInspectionCharacteristic = "Trans_AddInspectionCharacteristic";
      public const String Trans_DeleteInspectionCharacteristic = "Trans_DeleteInspectionCharacteristic";
      public const String Trans_AssignToInspectionCharacteristic = "Trans_AssignToInspectionCharacteristic";
      public const String Trans_SplitInspectionCharacteristic = "Trans_SplitInspectionCharacteristic";
      public const String Trans_ClearInspectionPlan = "Trans_ClearInspectionPlan";
      public const String Trans_ClearGenerateInspectionCharacteristicAction = "Trans_ClearGenerateInspectionCharacteristicAction";
      public const String Trans_ApplyInspectionPlanGenerationToQuery = "Trans_ApplyInspectionPlanGenerationToQuery";
      public const String Trans_ExportToMBEWeb = "Trans_ExportToMBEWeb";
      /// <summary>
      /// The four viewer kinds below each follow the Show and Hide pairing, eight constants in all.
      /// </summary>
      public const String Trans_Show3D = "Trans_Show3D";
      public const String Trans_Hide3D = "Trans_Hide3D";
      public const String Trans_ShowTableViewer = "Trans_ShowTableViewer";
      public const String Trans_HideTableViewer = "Trans_HideTableViewer";
      public const String Trans_ShowDocumentViewer = "Trans_ShowDocumentViewer";
      public const String Trans_HideDocumentViewer = "Trans_HideDocumentViewer";
      public const String Trans_ShowDocumentStructure = "Trans_ShowDocumentStructure";
      public const String Trans_HideDocumentStructure = "Trans_HideDocumentStructure";
      /// <summary>
      /// The two plug-in names are a separate add and refresh, each its own instance string.
      /// </summary>
      public const String Trans_AddPlugIns = "Trans_AddPlugIns";
      public const String Trans_RefreshPlugIns = "Trans_RefreshPlugIns";
      /// <summary>
      /// These two names end in Command, unlike most above, and that suffix is part of the stored
      /// value.
      /// </summary>
      public const String Trans_ShowNumericCameraEditorCommand = "Trans_ShowNumericCameraEditorCommand";
      public const String Trans_Update3DViewCommand = "Trans_Update3DViewCommand";
      /// <summary>
      /// This name ends in Cmd, a different suffix again, so no single suffix rule covers the
      /// class.
      /// </summary>
      public const String Trans_AddCharmCmd = "Trans_AddCharmCmd";
      public const String Trans_ApplyOpacityPreference = "Trans_ApplyOpacityPreference";
   }
}
