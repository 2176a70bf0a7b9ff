using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The kind of a recipe command. The values of the order-dependent commands follow the
    /// recipe's execution order, so comparing two values tells which runs first: Init lies before
    /// every command and CadGeometricRelationship and Invalid after every command. Several older
    /// names are kept as aliases of the value they stand for.
    /// </summary>
    public enum ECadCommandType
    {
        /// <summary>Marker before every command type.</summary>
        Init = 0,

        // Order-dependent commands, in execution order.
        Import,
        AddDataConnectorAttributes,
        AddAnnotations,
        SetInitialPosition,
        InspectionPlanning,
        RestructureProduct,
        DeleteParts,
        CollapseAssembly,
        AddCharm,
        AddOverlayTextBox,
        ProcessPlanning,
        IncrementalRefresh,
        Animation,
        Query,
        Inspection,
        ChangeAttributes,
        Tessellate,
        ExecutePlugIns,
        AddMarkingMenuItem,
        AddToolbarButton,
        AddContextMenuItem,
        InvokeContextCommand,
        Export,

        // Commands that do not depend on the order.
        AddWatermark,
        DeleteWatermark,
        AddOrUpdateDocumentProperties,
        GetDocumentProperties,

        // Kinds that have no recipe command of their own.
        None,
        All,
        Add,
        AddQuery,
        Modify,
        Scope,
        Expand,
        Graphic,
        ImportedView,
        CAD_COMMAND_ADD_VIEW,
        TopAssemblyLoad,
        PreLoadAssemblyOccurrence,
        PreGetModelSummary,
        PreExportObjectModel,
        RibbonCloseCad,
        cctTessellate,
        cctSimplify,
        cctDefeaturePart,

        /// <summary>Marker after every command type.</summary>
        CadGeometricRelationship,

        /// <summary>No command; as a downstream marker it means "to the end of the recipe".</summary>
        Invalid,

        // Aliases.
        CollectSplit = AddDataConnectorAttributes,
        TessellateWithQuality = AddAnnotations,
        Annotation = AddAnnotations,
        Annotations = AddAnnotations,
        Restructure = RestructureProduct,
        RestructureProductAssemblyOnly = RestructureProduct,
        Delete = DeleteParts,
        Collapse = CollapseAssembly,
        // The delete of an instance replays through the collapse step.
        CollapsedInstance = CollapseAssembly,
        TessellateBounds = AddCharm,
        CollectSections = AddOverlayTextBox,
        Shift = ProcessPlanning,
        View = IncrementalRefresh,
        ViewCommand = IncrementalRefresh,
        CAD_COMMAND_VIEWS = IncrementalRefresh,
        ANIMATION = Animation,
        AnimationCommand = Animation,
        Animations = Animation,
        CAD_COMMAND_ANIMATION = Animation,
        /// <summary>The frames' views of the animation sequences changed (AnimationSequenceHideShowChanger).</summary>
        CameraUpdate = Animation,
        QueryCmd = Query,
        Queries = Query,
        InspectionPlanningCmd = InspectionPlanning,
        GenerateInspectionCharacteristic = Inspection,
        // The inspection planning tab and its commands name the query's generate action so.
        InspectionAutomation = Inspection,
        GenerateSamplingPlanOnQuery = Inspection,
        AddAttributes = ChangeAttributes,
        ChangeAttributesCmd = ChangeAttributes,
        // A change of one entity's attributes replays through the change-attributes step.
        ChangeAttributesOnEntity = ChangeAttributes,
        Facet = Tessellate,
        GeometricRelationship = Invalid,

        // The workstation's refresh names: the import step (UNKNOWN is where a whole refresh starts
        // reading the imports again), the export step, and the last step before the exports (a
        // refresh of the imports that leaves the export files alone).
        UNKNOWN = Import,
        IMPORT_COMPONENT = Import,
        E_CCMD_EXPORT_OBJECT = Export,
        E_CCMD_OCD_EXPORT = InvokeContextCommand,
        // An import into an open project replays the later steps up to here, leaving the export files alone.
        ALIGN_STRUCT = InvokeContextCommand,

        // The inspector's tabs: inspection planning, and process planning, whose changes to the
        // animation sequences replay through the animation step.
        InspectionQcs = InspectionPlanning,
        Asynchronous = ProcessPlanning,
        Synchronous = Animation
    }
}
