using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The kind of a GD&amp;T annotation. Documents store the number of the member, so members
    /// are only ever added at the end.
    /// </summary>
    public enum GdtType
    {
        GD_T_UNSET = 0,
        Unknown,
        Unclassified,

        // Dimensions and tolerances
        Dimension,
        DisplayDimension,
        Size,
        FeatureControlFrame,
        COMPOSITE,
        Profile,
        CircularRunOut,
        TotalRunOut,
        RunoutFace,
        // 12 stays unused: AssemblyConital, which stood here, is a name of the generated balloon
        // kind below.

        // Datums
        DATUM_FEATURE = RunoutFace + 2,
        DATUM_IDENTIFIER,
        DATUM_TARGET,
        DatumFeatureSymbol,
        DatumTargetSymbol,
        DatumReference,
        ReferencePoint,
        SurfacePoint,

        // Surface finish and welds
        SurfaceFinish,
        SurfaceFinishSymbol,
        SurfaceRoughnessSymbol,
        WeldSymbol,
        LineWeld,
        SpotProjectionSymbol,

        // Notes, symbols and tables
        Note,
        Annotations,
        BalloonNote,
        CachedDataText,
        CustomSymbol,
        SymbolInstance,
        GenericPmiObject,
        CenterLine,
        CenterMark,
        CosmeticThread,
        Table,
        TableAnnotation,
        TableView,
        RDF,
        RootSpec,

        // Half-width and half-height markers
        Xhalc,
        Xhalh,
        Yhalc,
        Yhalh,

        // Markups and balloons
        GDT_3D,
        GDT_BALLOON,
        GDT_AUXILIARY_BALLOON,
        GDT_MARKUP,
        GDT_MARKUP_TEXT,
        GDT_MARKUP_LEADER,
        // The inspection plan's balloons (manual and generated) are the balloon kinds IsBalloon
        // tells apart; the values after them stay as they were. AssemblyConital is the name the
        // command clearing generated characteristics gives the generated balloons.
        InspectionBalloon = GDT_BALLOON,
        InspectionBalloonAutomation = GDT_AUXILIARY_BALLOON,
        AssemblyConital = GDT_AUXILIARY_BALLOON,

        // Curve-like annotations
        FilletRadius = GDT_MARKUP_LEADER + 3,
        StylizedCurve,

        // Dimensions whose witness lines are drawn as separate helper geometry
        StaggeredLinearDimension,

        // A note whose text is filled from parameters; its lines are not separate characteristics
        ParameterizedText
    }
}
