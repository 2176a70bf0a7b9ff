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
        UNKNOWN,
        Add,
        AddQuery,
        Modify,
        Scope,
        Expand,
        Graphic,
        ImportedView,
        IMPORT_COMPONENT,
        CollapsedInstance,
        CameraUpdate,
        CAD_COMMAND_ADD_VIEW,
        E_CCMD_EXPORT_OBJECT,
        E_CCMD_OCD_EXPORT,
        InspectionAutomation,
        InspectionQcs,
        GenerateSamplingPlanOnQuery,
        Synchronous,
        Asynchronous,
        TopAssemblyLoad,
        PreLoadAssemblyOccurrence,
        PreGetModelSummary,
        PreExportObjectModel,
        RibbonCloseCad,
        ChangeAttributesOnEntity,
        ALIGN_STRUCT,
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
        QueryCmd = Query,
        Queries = Query,
        InspectionPlanningCmd = InspectionPlanning,
        GenerateInspectionCharacteristic = Inspection,
        AddAttributes = ChangeAttributes,
        ChangeAttributesCmd = ChangeAttributes,
        Facet = Tessellate,
        GeometricRelationship = Invalid
    }
}
