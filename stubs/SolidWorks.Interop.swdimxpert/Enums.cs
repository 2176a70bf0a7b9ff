// Stand-in for the enumerations of the CAD system's DimXpert API that the translator (CoreSWTranslator) uses.
namespace SolidWorks.Interop.swdimxpert
{
    /// <summary>Values of swDimXpertAnnotationType_e.</summary>
    public enum swDimXpertAnnotationType_e
    {
        swDimXpertAnno_AngleBetweenDimension = 0,
        swDimXpertAnno_AngularityTolerance = 1,
        swDimXpertAnno_Chamfer = 2,
        swDimXpertAnno_CircularityTolerance = 3,
        swDimXpertAnno_CircularRunoutTolerance = 4,
        swDimXpertAnno_CompositeDistanceBetweenDimension = 5,
        swDimXpertAnno_CompositeLineProfileTolerance = 6,
        swDimXpertAnno_CompositePositionTolerance = 7,
        swDimXpertAnno_CompositeSurfaceProfileTolerance = 8,
        swDimXpertAnno_ConcentricityTolerance = 9,
        swDimXpertAnno_ConeAngle = 10,
        swDimXpertAnno_CounterBore = 11,
        swDimXpertAnno_CounterSinkAngle = 12,
        swDimXpertAnno_CounterSinkDiameter = 13,
        swDimXpertAnno_CylindricityTolerance = 14,
        swDimXpertAnno_Datum = 15,
        swDimXpertAnno_Depth = 16,
        swDimXpertAnno_Diameter = 17,
        swDimXpertAnno_DistanceBetweenDimension = 18,
        swDimXpertAnno_FlatnessTolerance = 19,
        swDimXpertAnno_Length = 20,
        swDimXpertAnno_LineProfileTolerance = 21,
        swDimXpertAnno_ParallelismTolerance = 22,
        swDimXpertAnno_PatternAngleBetweenDimension = 23,
        swDimXpertAnno_PerpendicularityTolerance = 24,
        swDimXpertAnno_PositionTolerance = 25,
        swDimXpertAnno_Radius = 26,
        swDimXpertAnno_StraightnessTolerance = 27,
        swDimXpertAnno_SurfaceProfileTolerance = 28,
        swDimXpertAnno_SymmetryTolerance = 29,
        swDimXpertAnno_TangencyTolerance = 30,
        swDimXpertAnno_TotalRunoutTolerance = 31,
        swDimXpertAnno_Width = 32,
        swDimXpertDimTol_DistanceBetween = 33
    }

    /// <summary>Values of swDimXpertBlockToleranceType_e.</summary>
    public enum swDimXpertBlockToleranceType_e
    {
        swDimXpertAnno_Dim_BlockGeneral = 0,
        swDimXpertAnno_Dim_BlockNoNominal = 1
    }

    /// <summary>Values of swDimXpertChamferDimensionType_e.</summary>
    public enum swDimXpertChamferDimensionType_e
    {
        swDimXpertChamferDim_Angle = 0,
        swDimXpertChamferDim_LinearDist1 = 1,
        swDimXpertChamferDim_LinearDist2 = 2
    }

    /// <summary>Values of swDimXpertDimensionToleranceType_e.</summary>
    public enum swDimXpertDimensionToleranceType_e
    {
        swDimXpertAnno_Dim_Block = 0,
        swDimXpertAnno_Dim_Established = 1,
        swDimXpertAnno_Dim_Limit = 2,
        swDimXpertAnno_Dim_LimitAndFits = 3,
        swDimXpertAnno_Dim_LimitAndFitsNoNom = 4,
        swDimXpertAnno_Dim_MAX = 5,
        swDimXpertAnno_Dim_MIN = 6,
        swDimXpertAnno_Dim_NoTolerance = 7,
        swDimXpertAnno_Dim_PlusMinus = 8,
        swDimXpertAnno_Dim_PlusMinusNoNom = 9
    }

    /// <summary>Values of swDimXpertDistanceFosUsage_e.</summary>
    public enum swDimXpertDistanceFosUsage_e
    {
        swDimXpertDistance_FosCenter = 0,
        swDimXpertDistance_Maximum = 1,
        swDimXpertDistance_Minimum = 2
    }

    /// <summary>Values of swDimXpertFeatureType_e.</summary>
    public enum swDimXpertFeatureType_e
    {
        swDimXpertBestFitPlane = 0,
        swDimXpertChamfer = 1,
        swDimXpertCompoundClosedSlot = 2,
        swDimXpertCompoundHole = 3,
        swDimXpertCompoundNotch = 4,
        swDimXpertCompoundWidth = 5,
        swDimXpertCone = 6,
        swDimXpertCylinder = 7,
        swDimXpertExtrude = 8,
        swDimXpertFillet = 9,
        swDimXpertIntersectCircle = 10,
        swDimXpertIntersectLine = 11,
        swDimXpertIntersectPlane = 12,
        swDimXpertIntersectPoint = 13,
        swDimXpertPattern = 14,
        swDimXpertPlane = 15,
        swDimXpertSphere = 16,
        swDimXpertSurface = 17
    }

    /// <summary>Values of swDimXpertMaterialConditionModifier_e.</summary>
    public enum swDimXpertMaterialConditionModifier_e
    {
        swDimXpertMaterialCondition_Least = 0,
        swDimXpertMaterialCondition_Maximum = 1,
        swDimXpertMaterialCondition_NoModifier = 2,
        swDimXpertMaterialCondition_Regardless = 3
    }

    /// <summary>Values of swDimXpertOrientationZoneType_e.</summary>
    public enum swDimXpertOrientationZoneType_e
    {
        swDimXpertOrientationZone_Cylindrical = 0,
        swDimXpertOrientationZone_Planar = 1
    }

    /// <summary>Values of swDimXpertPatternTreatmentType_e.</summary>
    public enum swDimXpertPatternTreatmentType_e
    {
        swDimXpertPatternTreatment_CircularPattern = 0,
        swDimXpertPatternTreatment_Individual = 1
    }

    /// <summary>Values of swDimXpertPositionZoneType_e.</summary>
    public enum swDimXpertPositionZoneType_e
    {
        swDimXpertPositionZone_Boundary = 0,
        swDimXpertPositionZone_Cylindrical = 1,
        swDimXpertPositionZone_Planar = 2,
        swDimXpertPositionZone_RadialPositionArc = 3,
        swDimXpertPositionZone_RadialPositionPlanar = 4,
        swDimXpertPositionZone_Spherical = 5
    }

    /// <summary>Values of swDimXpertStraightnessZoneType_e.</summary>
    public enum swDimXpertStraightnessZoneType_e
    {
        swDimXpertStraightnessZone_Cylindrical = 0,
        swDimXpertStraightnessZone_PlanarMedian = 1,
        swDimXpertStraightnessZone_Surface = 2
    }
}
