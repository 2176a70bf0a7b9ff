// Stand-in for the CAD system's DimXpert annotations (IDimXpertAnnotation and the dimension and
// geometric tolerance interfaces of each kind). One stand-in object answers every kind's interface
// from its values; which of them apply follows its swDimXpertAnnotationType_e, as with the real
// objects the caller only asks a kind's interface after reading the type.
using System;
using System.Collections.Generic;

namespace SolidWorks.Interop.swdimxpert
{
    /// <summary>A DimXpert annotation.</summary>
    public interface IDimXpertAnnotation
    {
        string Name { get; }
        swDimXpertAnnotationType_e Type { get; }
        DimXpertFeature Feature { get; }
        object GetDisplayEntity();
        bool IsFreeState();
        bool IsStatistical();
        bool IsSuppressed();
        bool IsToBeInspected();
    }

    /// <summary>A datum.</summary>
    public interface IDimXpertDatum
    {
        string Identifier { get; }
    }

    /// <summary>A geometric tolerance.</summary>
    public interface IDimXpertTolerance
    {
        double Tolerance { get; }
        object GetPrimaryDatums();
        object GetPrimaryDatumModifiers();
        object GetSecondaryDatums();
        object GetSecondaryDatumModifiers();
        object GetTertiaryDatums();
        object GetTertiaryDatumModifiers();
    }

    /// <summary>A dimension tolerance.</summary>
    public interface IDimXpertDimensionTolerance
    {
        int BlockToleranceDecimalPlaces { get; }
        swDimXpertDimensionToleranceType_e DimensionType { get; }
        string LimitsAndFitsCode { get; }
        double GetNominalValue();
        bool GetPlusAndMinusTolerance(out double plus, out double minus);
        bool GetUpperAndLowerLimit(out double upper, out double lower);
    }

    public interface IDimXpertPositionTolerance
    {
        swDimXpertMaterialConditionModifier_e Modifier { get; }
        swDimXpertPositionZoneType_e ZoneType { get; }
        bool GetMaxTolerance(out bool set, out double value);
        bool GetPlanarZoneVector(out double x, out double y, out double z);
        bool GetProjectedZone(out bool set, out double value);
    }

    public interface IDimXpertCompositePositionTolerance
    {
        swDimXpertMaterialConditionModifier_e Modifier { get; }
        swDimXpertMaterialConditionModifier_e ModifierLowerTier { get; }
        swDimXpertPositionZoneType_e ZoneType { get; }
        double ToleranceLowerTier { get; }
        bool PrimaryInLowerTier { get; }
        bool SecondaryInLowerTier { get; }
        bool TertiaryInLowerTier { get; }
        bool GetMaxTolerance(out bool set, out double value);
        bool GetMaxToleranceLowerTier(out bool set, out double value);
        bool GetPlanarZoneVector(out double x, out double y, out double z);
        bool GetProjectedZone(out bool set, out double value);
    }

    public interface IDimXpertOrientationTolerance
    {
        swDimXpertMaterialConditionModifier_e Modifier { get; }
        swDimXpertOrientationZoneType_e ZoneType { get; }
        bool IsTangentPlane();
        bool GetMaxTolerance(out bool set, out double value);
        bool GetPlanarZoneVector(out double x, out double y, out double z);
        bool GetProjectedZone(out bool set, out double value);
    }

    public interface IDimXpertStraightnessTolerance
    {
        swDimXpertMaterialConditionModifier_e Modifier { get; }
        swDimXpertStraightnessZoneType_e ZoneType { get; }
        bool GetMaxTolerance(out bool set, out double value);
        bool GetPerUnitLength(out bool set, out double value);
        bool GetPlanarZoneVector(out double x, out double y, out double z);
    }

    public interface IDimXpertSymmetryTolerance
    {
        swDimXpertMaterialConditionModifier_e Modifier { get; }
        bool GetMaxTolerance(out bool set, out double value);
        bool GetZoneDirection(out double x, out double y, out double z);
    }

    public interface IDimXpertConcentricityTolerance
    {
        swDimXpertMaterialConditionModifier_e Modifier { get; }
        bool GetMaxTolerance(out bool set, out double value);
    }

    public interface IDimXpertFlatnessTolerance
    {
        bool GetPerUnitArea(out bool set, out double x, out double y, out double z, out double a, out double b);
    }

    public interface IDimXpertLineProfileTolerance
    {
        double OuterToleranceValue { get; }
        bool GetPlanarZoneVector(out double x, out double y, out double z);
    }

    public interface IDimXpertSurfaceProfileTolerance
    {
        double OuterToleranceValue { get; }
    }

    public interface IDimXpertCompositeLineProfileTolerance
    {
        double OuterToleranceValue { get; }
        double OuterToleranceValueLowerTier { get; }
        double ToleranceLowerTier { get; }
        bool PrimaryInLowerTier { get; }
        bool SecondaryInLowerTier { get; }
        bool TertiaryInLowerTier { get; }
        bool GetPlanarZoneVector(out double x, out double y, out double z);
    }

    public interface IDimXpertCompositeSurfaceProfileTolerance
    {
        double OuterToleranceValue { get; }
        double OuterToleranceValueLowerTier { get; }
        double ToleranceLowerTier { get; }
        bool PrimaryInLowerTier { get; }
        bool SecondaryInLowerTier { get; }
        bool TertiaryInLowerTier { get; }
    }

    public interface IDimXpertTangencyTolerance
    {
        DimXpertFeature OriginFeature { get; }
    }

    public interface IDimXpertAngleBetweenDimTol
    {
        DimXpertFeature OriginFeature { get; }
        bool Supplement { get; }
        bool GetDirectionVector(out double x, out double y, out double z);
    }

    public interface IDimXpertChamferDimTol
    {
        swDimXpertChamferDimensionType_e ChamferType { get; }
    }

    public interface IDimXpertCounterBoreDimTol
    {
        DimXpertFeature ReferenceFeature { get; }
    }

    public interface IDimXpertCounterSinkAngleDimTol
    {
        DimXpertFeature ReferenceFeature { get; }
    }

    public interface IDimXpertCounterSinkDiameterDimTol
    {
        DimXpertFeature ReferenceFeature { get; }
    }

    public interface IDimXpertDepthDimTol
    {
        DimXpertFeature ReferenceFeature { get; }
    }

    public interface IDimXpertDiameterDimTol
    {
        bool EnvelopeRequirement { get; }
        bool IndependencyRequirement { get; }
        swDimXpertPatternTreatmentType_e PatternTreatment { get; }
    }

    public interface IDimXpertRadiusDimTol
    {
        swDimXpertPatternTreatmentType_e PatternTreatment { get; }
    }

    public interface IDimXpertDistanceBetweenDimTol
    {
        swDimXpertPatternTreatmentType_e PatternTreatment { get; }
        bool GetDirectionVector(out double x, out double y, out double z);
        bool GetFeature(out DimXpertFeature feature, out swDimXpertDistanceFosUsage_e usage);
        bool GetOriginFeature(out DimXpertFeature feature, out swDimXpertDistanceFosUsage_e usage);
    }

    public interface IDimXpertCompositeDistanceBetweenDimTol
    {
        int BlockToleranceDecimalPlacesIntraFeature { get; }
        swDimXpertDimensionToleranceType_e DimensionTypeIntraFeature { get; }
        string LimitsAndFitsCodeIntraFeature { get; }
        double GetNominalValueIntraFeature();
        bool GetPlusAndMinusToleranceIntraFeature(out double plus, out double minus);
        bool GetUpperAndLowerLimitIntraFeature(out double upper, out double lower);
        bool GetDirectionVector(out double x, out double y, out double z);
        bool GetFeature(out DimXpertFeature feature, out swDimXpertDistanceFosUsage_e usage);
        bool GetIntraFeature(out DimXpertFeature feature, out swDimXpertDistanceFosUsage_e usage);
        bool GetOriginFeature(out DimXpertFeature feature, out swDimXpertDistanceFosUsage_e usage);
    }

    /// <summary>A DimXpert annotation of the stand-in, with the values of its kind.</summary>
    public class SwDimXpertAnnotation : IDimXpertAnnotation, IDimXpertDatum, IDimXpertTolerance, IDimXpertDimensionTolerance,
        IDimXpertPositionTolerance, IDimXpertCompositePositionTolerance, IDimXpertOrientationTolerance, IDimXpertStraightnessTolerance,
        IDimXpertSymmetryTolerance, IDimXpertConcentricityTolerance, IDimXpertFlatnessTolerance, IDimXpertLineProfileTolerance,
        IDimXpertSurfaceProfileTolerance, IDimXpertCompositeLineProfileTolerance, IDimXpertCompositeSurfaceProfileTolerance,
        IDimXpertTangencyTolerance, IDimXpertAngleBetweenDimTol, IDimXpertChamferDimTol, IDimXpertCounterBoreDimTol,
        IDimXpertCounterSinkAngleDimTol, IDimXpertCounterSinkDiameterDimTol, IDimXpertDepthDimTol, IDimXpertDiameterDimTol,
        IDimXpertRadiusDimTol, IDimXpertDistanceBetweenDimTol, IDimXpertCompositeDistanceBetweenDimTol
    {
        public SwDimXpertAnnotation(string name, swDimXpertAnnotationType_e type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public swDimXpertAnnotationType_e Type { get; }

        public DimXpertFeature Feature { get; set; }

        /// <summary>The model annotation that shows this one.</summary>
        public object DisplayEntity { get; set; }

        public bool FreeState { get; set; }

        public bool Statistical { get; set; }

        public bool Suppressed { get; set; }

        public bool ToBeInspected { get; set; } = true;

        public string Identifier { get; set; } = string.Empty;

        public double Tolerance { get; set; }

        public double ToleranceLowerTier { get; set; }

        public double OuterToleranceValue { get; set; }

        public double OuterToleranceValueLowerTier { get; set; }

        /// <summary>Datums of the primary, secondary and tertiary references with their modifiers.</summary>
        public List<SwDimXpertAnnotation>[] Datums { get; } = { new List<SwDimXpertAnnotation>(), new List<SwDimXpertAnnotation>(), new List<SwDimXpertAnnotation>() };

        public List<int>[] DatumModifiers { get; } = { new List<int>(), new List<int>(), new List<int>() };

        public bool PrimaryInLowerTier { get; set; }

        public bool SecondaryInLowerTier { get; set; }

        public bool TertiaryInLowerTier { get; set; }

        public swDimXpertMaterialConditionModifier_e Modifier { get; set; }

        public swDimXpertMaterialConditionModifier_e ModifierLowerTier { get; set; }

        /// <summary>The tolerance zone type as the number of the kind's zone enumeration.</summary>
        public int Zone { get; set; }

        public double? MaxTolerance { get; set; }

        public double? MaxToleranceLowerTier { get; set; }

        public double? ProjectedZone { get; set; }

        public double? PerUnit { get; set; }

        /// <summary>A zone or direction vector.</summary>
        public double[] Vector { get; set; }

        public bool TangentPlane { get; set; }

        public bool Supplement { get; set; }

        public DimXpertFeature OriginFeature { get; set; }

        public swDimXpertDistanceFosUsage_e OriginUsage { get; set; }

        public DimXpertFeature ToFeature { get; set; }

        public swDimXpertDistanceFosUsage_e ToUsage { get; set; }

        public DimXpertFeature IntraFeature { get; set; }

        public DimXpertFeature ReferenceFeature { get; set; }

        public swDimXpertChamferDimensionType_e ChamferType { get; set; }

        public bool EnvelopeRequirement { get; set; }

        public bool IndependencyRequirement { get; set; }

        public swDimXpertPatternTreatmentType_e PatternTreatment { get; set; }

        public int BlockToleranceDecimalPlaces { get; set; }

        public swDimXpertDimensionToleranceType_e DimensionType { get; set; }

        public string LimitsAndFitsCode { get; set; } = string.Empty;

        public double Nominal { get; set; }

        public double Plus { get; set; }

        public double Minus { get; set; }

        /// <summary>The values of the intra-feature (lower) dimension of a composite distance.</summary>
        public SwDimXpertAnnotation IntraDimension { get; set; }

        public object GetDisplayEntity() => DisplayEntity;

        public bool IsFreeState() => FreeState;

        public bool IsStatistical() => Statistical;

        public bool IsSuppressed() => Suppressed;

        public bool IsToBeInspected() => ToBeInspected;

        public object GetPrimaryDatums() => Datums[0].ToArray();

        public object GetPrimaryDatumModifiers() => DatumModifiers[0].ToArray();

        public object GetSecondaryDatums() => Datums[1].ToArray();

        public object GetSecondaryDatumModifiers() => DatumModifiers[1].ToArray();

        public object GetTertiaryDatums() => Datums[2].ToArray();

        public object GetTertiaryDatumModifiers() => DatumModifiers[2].ToArray();

        public double GetNominalValue() => Nominal;

        /// <summary>Plus and minus; false unless the tolerance is of a plus/minus type.</summary>
        public bool GetPlusAndMinusTolerance(out double plus, out double minus)
        {
            plus = Plus;
            minus = Minus;
            // Plus and Minus are written out even when this returns false.
            return DimensionType == swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_PlusMinus
                   || DimensionType == swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_PlusMinusNoNom;
        }

        /// <summary>Upper and lower limits: nominal plus and minus the tolerance.</summary>
        public bool GetUpperAndLowerLimit(out double upper, out double lower)
        {
            // Limits are always worked out from Nominal, Plus and Minus, with Minus taken as a
            // size to subtract. For example, nominal 10, plus 0.2 and minus 0.1 give 10.2 and 9.9,
            // even for a dimension of a limit type.
            upper = Nominal + Plus;
            lower = Nominal - Minus;
            return DimensionType != swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_NoTolerance;
        }

        /// <summary>
        /// Zone holds one number for every kind, and each ZoneType casts it without a check, so a
        /// number the kind's enumeration lacks passes through unchanged.
        /// </summary>
        swDimXpertPositionZoneType_e IDimXpertPositionTolerance.ZoneType => (swDimXpertPositionZoneType_e)Zone;

        swDimXpertPositionZoneType_e IDimXpertCompositePositionTolerance.ZoneType => (swDimXpertPositionZoneType_e)Zone;

        swDimXpertOrientationZoneType_e IDimXpertOrientationTolerance.ZoneType => (swDimXpertOrientationZoneType_e)Zone;

        swDimXpertStraightnessZoneType_e IDimXpertStraightnessTolerance.ZoneType => (swDimXpertStraightnessZoneType_e)Zone;

        private static bool Optional(double? source, out bool set, out double value)
        {
            set = source.HasValue;
            value = source ?? 0;
            return true;
        }

        public bool GetMaxTolerance(out bool set, out double value) => Optional(MaxTolerance, out set, out value);

        public bool GetMaxToleranceLowerTier(out bool set, out double value) => Optional(MaxToleranceLowerTier, out set, out value);

        public bool GetProjectedZone(out bool set, out double value) => Optional(ProjectedZone, out set, out value);

        public bool GetPerUnitLength(out bool set, out double value) => Optional(PerUnit, out set, out value);

        /// <summary>Per-unit area: the area's size (a by b) and its direction; set tells whether there is one.</summary>
        public bool GetPerUnitArea(out bool set, out double x, out double y, out double z, out double a, out double b)
        {
            // Both a and b take the one PerUnit value, so the area is always square here. Its
            // direction is the same Vector the zone methods read.
            GetVector(out x, out y, out z);
            set = PerUnit.HasValue;
            a = PerUnit ?? 0;
            b = PerUnit ?? 0;
            return true;
        }

        private bool GetVector(out double x, out double y, out double z)
        {
            // A Vector with fewer than three entries throws here, and a null one gives zeros and
            // false.
            x = Vector?[0] ?? 0;
            y = Vector?[1] ?? 0;
            z = Vector?[2] ?? 0;
            return Vector != null;
        }

        public bool GetPlanarZoneVector(out double x, out double y, out double z) => GetVector(out x, out y, out z);

        public bool GetZoneDirection(out double x, out double y, out double z) => GetVector(out x, out y, out z);

        public bool GetDirectionVector(out double x, out double y, out double z) => GetVector(out x, out y, out z);

        public bool IsTangentPlane() => TangentPlane;

        public bool GetFeature(out DimXpertFeature feature, out swDimXpertDistanceFosUsage_e usage)
        {
            feature = ToFeature;
            usage = ToUsage;
            return feature != null;
        }

        public bool GetOriginFeature(out DimXpertFeature feature, out swDimXpertDistanceFosUsage_e usage)
        {
            feature = OriginFeature;
            usage = OriginUsage;
            return feature != null;
        }

        public bool GetIntraFeature(out DimXpertFeature feature, out swDimXpertDistanceFosUsage_e usage)
        {
            feature = IntraFeature;
            // The intra feature reports the origin's usage, because the stub keeps no usage of its
            // own for it.
            usage = OriginUsage;
            return feature != null;
        }

        public int BlockToleranceDecimalPlacesIntraFeature => IntraDimension?.BlockToleranceDecimalPlaces ?? 0;

        public swDimXpertDimensionToleranceType_e DimensionTypeIntraFeature => IntraDimension?.DimensionType ?? 0;

        public string LimitsAndFitsCodeIntraFeature => IntraDimension?.LimitsAndFitsCode ?? string.Empty;

        public double GetNominalValueIntraFeature() => IntraDimension?.Nominal ?? 0;

        public bool GetPlusAndMinusToleranceIntraFeature(out double plus, out double minus)
        {
            plus = minus = 0;
            return IntraDimension != null && IntraDimension.GetPlusAndMinusTolerance(out plus, out minus);
        }

        public bool GetUpperAndLowerLimitIntraFeature(out double upper, out double lower)
        {
            upper = lower = 0;
            return IntraDimension != null && IntraDimension.GetUpperAndLowerLimit(out upper, out lower);
        }
    }
}
