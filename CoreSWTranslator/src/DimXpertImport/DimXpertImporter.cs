/*
 * Reads one DimXpert annotation from a SolidWorks part and records its properties as named
 * attributes on a CAD GD&T annotation, each through SWImporter.AddImportedAttribute.
 * ImportDimXpertFeature is the entry point. It stores the manager's DimXpert part in a static
 * field, writes the feature and generic annotation attributes, and then switches on the annotation
 * type to pick one writer. Every geometric tolerance writer calls WriteToleranceDataToCad, which
 * adds the tolerance value and the three datum sets. Most dimension writers call
 * WriteDimensionToleranceDataToCad, which adds the nominal value and tolerance-type details and
 * reads the stored part for established tolerances. Small helpers turn API enums into display
 * labels and coordinates into text.
 */
using System.Globalization;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Component.Cad.Implementation.Formats;

namespace DimXpertImport
{
    using System;
    using System.Text;

    using SolidWorks.Interop.swdimxpert;
    using SolidWorks.Interop.sldworks;

    /// <summary>
    /// Stateless except for the part field, so all work for one annotation happens inside a single
    /// ImportDimXpertFeature call and its private writers.
    /// </summary>
    internal static class DimXpertImporter
    {
        /// <summary>
        /// Set at the start of each ImportDimXpertFeature call and kept afterwards, so it holds the
        /// part of the most recent call. WriteDimensionToleranceDataToCad and the composite
        /// distance writer read it only for established dimensions. A writer reached any other way
        /// would see whatever part an earlier import left here, or null before the first import.
        /// </summary>
        private static IDimXpertPart part;

        /// <summary>
        /// Attributes are added in a fixed order: feature identity first, then the generic
        /// annotation flags, then the type-specific data. Annotation types with no case in the
        /// switch still get the feature and generic attributes, but nothing more.
        /// </summary>
        internal static void ImportDimXpertFeature(ICadGdtAnnotation anno, IDimXpertAnnotation dimXAnno,
            IDimXpertManager manager)
        {
            // This must be assigned before the switch below. The dimension writers use it to look
            // up the part's block tolerance type when a dimension is of the established kind. The
            // as-cast gives null if the manager's part object does not implement IDimXpertPart.
            part = manager.DimXpertPart as IDimXpertPart;
            // Feature name and type describe the DimXpert feature the annotation is attached to,
            // not the annotation itself. The annotation's own name and type are written later by
            // WriteAnnotationDataToCad.
            SWImporter.AddImportedAttribute(anno, "DimXpert Feature Name", dimXAnno.Feature.Name);
            SWImporter.AddImportedAttribute(anno, "DimXpert Feature Type",
                GetDimXpertFeatureTypeString(dimXAnno.Feature));
            // The suppression flag is passed as the raw value returned by the API, unlike the
            // numeric tolerances below, which are formatted into strings with a unit.
            SWImporter.AddImportedAttribute(anno, "Is DimXpert Feature Suppressed", dimXAnno.Feature.IsSuppressed());
            // GetModelFeature can yield something that is not a Feature, or nothing at all. The
            // as-cast turns both cases into null, and then the "Model Feature" attribute is left
            // out rather than written empty.
            Feature mf = dimXAnno.Feature.GetModelFeature() as Feature;
            // When present, the value combines the feature's name with its type name in
            // parentheses, so both fit in one attribute.
            if (mf != null)
                SWImporter.AddImportedAttribute(anno,
                    "Model Feature",
                    mf.Name + " (" + mf.GetTypeName2() + ")");

            // The generic annotation attributes are written first, then the type-specific writer
            // chosen by the annotation type.
            WriteAnnotationDataToCad(dimXAnno, anno);
            // Each case casts the annotation to the interface its writer needs. The casts assume
            // the reported Type always matches the object's interface; a mismatch would pass null
            // to the writer.
            switch (dimXAnno.Type)
            {
                case swDimXpertAnnotationType_e.swDimXpertAnno_Datum:
                    WriteDatumDataToCad(dimXAnno as IDimXpertDatum, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_PositionTolerance:
                    WritePositionToleranceDataToCad(dimXAnno as IDimXpertPositionTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CompositePositionTolerance:
                    WriteCPositionToleranceDataToCad(dimXAnno as IDimXpertCompositePositionTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_SymmetryTolerance:
                    WriteSymmetryToleranceDataToCad(dimXAnno as IDimXpertSymmetryTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_ConcentricityTolerance:
                    WriteConcentricityToleranceDataToCad(dimXAnno as IDimXpertConcentricityTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_LineProfileTolerance:
                    WriteLineProfileToleranceDataToCad(dimXAnno as IDimXpertLineProfileTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CompositeLineProfileTolerance:
                    WriteLineCProfileToleranceDataToCad(dimXAnno as IDimXpertCompositeLineProfileTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_SurfaceProfileTolerance:
                    WriteSurfaceProfileToleranceDataToCad(dimXAnno as IDimXpertSurfaceProfileTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CompositeSurfaceProfileTolerance:
                    WriteSurfaceCProfileToleranceDataToCad(dimXAnno as IDimXpertCompositeSurfaceProfileTolerance, anno);
                    break;
                // The three orientation types share one writer. The annotation type is passed
                // along because the orientation interface alone does not tell the writer which of
                // the three it is handling.
                case swDimXpertAnnotationType_e.swDimXpertAnno_AngularityTolerance:
                case swDimXpertAnnotationType_e.swDimXpertAnno_ParallelismTolerance:
                case swDimXpertAnnotationType_e.swDimXpertAnno_PerpendicularityTolerance:
                    WriteOrientationToleranceDataToCad(dimXAnno as IDimXpertOrientationTolerance, anno, dimXAnno.Type);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_TotalRunoutTolerance:
                    // Total runout, circular runout, circularity and cylindricity use only the
                    // base tolerance interface. Their writers add nothing beyond the common
                    // tolerance and datum data.
                    WriteTotalRunoutToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CircularRunoutTolerance:
                    WriteCircularRunoutToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_FlatnessTolerance:
                    WriteFlatnessToleranceDataToCad(dimXAnno as IDimXpertFlatnessTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CircularityTolerance:
                    WriteCircularityToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CylindricityTolerance:
                    WriteCylindricityToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_StraightnessTolerance:
                    WriteStraightnessToleranceDataToCad(dimXAnno as IDimXpertStraightnessTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_TangencyTolerance:
                    WriteTangencyToleranceDataToCad(dimXAnno as IDimXpertTangencyTolerance, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_DistanceBetweenDimension:
                    WriteDistanceBetweenDimToleranceDataToCad(dimXAnno as IDimXpertDistanceBetweenDimTol, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CompositeDistanceBetweenDimension:
                    WriteCompositeDistanceBetweenDimToleranceDataToCad(dimXAnno as IDimXpertCompositeDistanceBetweenDimTol, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CounterBore:
                    WriteCounterBoreDimToleranceDataToCad(dimXAnno as IDimXpertCounterBoreDimTol, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Depth:
                    WriteDepthDimToleranceDataToCad(dimXAnno as IDimXpertDepthDimTol, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CounterSinkDiameter:
                    WriteCounterSinkDiameterDimToleranceDataToCad(dimXAnno as IDimXpertCounterSinkDiameterDimTol, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Chamfer:
                    WriteChamferDimToleranceDataToCad(dimXAnno as IDimXpertChamferDimTol, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_AngleBetweenDimension:
                    WriteAngleBetweenDimToleranceDataToCad(dimXAnno as IDimXpertAngleBetweenDimTol, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CounterSinkAngle:
                    WriteCounterSinkAngleDimToleranceDataToCad(dimXAnno as IDimXpertCounterSinkAngleDimTol, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Radius:
                    WriteRadiusDimToleranceDataToCad(dimXAnno as IDimXpertRadiusDimTol, anno);
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Diameter:
                    WriteDiameterDimToleranceDataToCad(dimXAnno as IDimXpertDiameterDimTol, anno);
                    break;
                // Length and width are linear, so the writer is called with rads false and the
                // values are written unscaled with a "mm" suffix.
                case swDimXpertAnnotationType_e.swDimXpertAnno_Length:
                case swDimXpertAnnotationType_e.swDimXpertAnno_Width:
                    WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, false);
                    break;
                // Cone angle and pattern angle values are converted from radians to degrees by the
                // shared writer because rads is true. For example, a nominal of 0.5 is written as
                // about 28.6479.
                case swDimXpertAnnotationType_e.swDimXpertAnno_ConeAngle:
                case swDimXpertAnnotationType_e.swDimXpertAnno_PatternAngleBetweenDimension:
                    WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, true);
                    break;
            }
        }
        
        /// <summary>
        /// Maps the feature's type enum to a readable label. Any value not listed, including values
        /// added to the enum later, falls to "Unknown" rather than throwing.
        /// </summary>
        private static string GetDimXpertFeatureTypeString(IDimXpertFeature feature)
        {
            string s;
            switch (feature.Type)
            {
                case swDimXpertFeatureType_e.swDimXpertPlane:
                    s = "Plane";
                    break;
                case swDimXpertFeatureType_e.swDimXpertCylinder:
                    s = "Cylinder";
                    break;
                case swDimXpertFeatureType_e.swDimXpertCone:
                    s = "Cone";
                    break;
                case swDimXpertFeatureType_e.swDimXpertExtrude:
                    s = "Extrude";
                    break;
                case swDimXpertFeatureType_e.swDimXpertFillet:
                    s = "Fillet";
                    break;
                case swDimXpertFeatureType_e.swDimXpertChamfer:
                    s = "Chamfer";
                    break;
                case swDimXpertFeatureType_e.swDimXpertCompoundHole:
                    s = "Compound Hole";
                    break;
                case swDimXpertFeatureType_e.swDimXpertCompoundWidth:
                    s = "Compound Width";
                    break;
                case swDimXpertFeatureType_e.swDimXpertCompoundNotch:
                    s = "Compound Notch";
                    break;
                case swDimXpertFeatureType_e.swDimXpertCompoundClosedSlot:
                    s = "Compound Closed Slot";
                    break;
                case swDimXpertFeatureType_e.swDimXpertIntersectPoint:
                    s = "Intersect Point";
                    break;
                case swDimXpertFeatureType_e.swDimXpertIntersectLine:
                    s = "Intersect Line";
                    break;
                case swDimXpertFeatureType_e.swDimXpertIntersectCircle:
                    s = "Intersect Circle";
                    break;
                case swDimXpertFeatureType_e.swDimXpertIntersectPlane:
                    s = "Intersect Plane";
                    break;
                case swDimXpertFeatureType_e.swDimXpertPattern:
                    s = "Pattern";
                    break;
                case swDimXpertFeatureType_e.swDimXpertSphere:
                    s = "Sphere";
                    break;
                case swDimXpertFeatureType_e.swDimXpertBestFitPlane:
                    s = "Best Fit Plane";
                    break;
                case swDimXpertFeatureType_e.swDimXpertSurface:
                    s = "Surface";
                    break;
                default:
                    s = "Unknown";
                    break;
            }
            return s;
        }

        /// <summary>
        /// Gives the label stored as "DimXpert Annotation Type". It covers every annotation type
        /// the dispatcher handles, and any other value is written as "Unknown".
        /// </summary>
        private static string GetDimXpertAnnotationTypeString(IDimXpertAnnotation dimXAnno)
        {
            swDimXpertAnnotationType_e type = dimXAnno.Type;
            string s;
            switch (type)
            {
                case swDimXpertAnnotationType_e.swDimXpertAnno_DistanceBetweenDimension:
                    s = "Distance Between Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CounterBore:
                    s = "Counter Bore Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Depth:
                    s = "Depth Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CounterSinkDiameter:
                    s = "CounterSinkDiameter Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Chamfer:
                    s = "Chamfer Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_AngleBetweenDimension:
                    s = "Angle Between Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CounterSinkAngle:
                    s = "Counter Sink Angle Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_ConeAngle:
                    s = "Cone Angle Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Diameter:
                    s = "Diameter Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Length:
                    s = "Length Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Radius:
                    s = "Radius Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Width:
                    s = "Width Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CompositeDistanceBetweenDimension:
                    s = "Composite Distance Between Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_PatternAngleBetweenDimension:
                    s = "PatternAngleBetween Dimension";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_Datum:
                    s = "Datum";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_PositionTolerance:
                    s = "Position Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CompositePositionTolerance:
                    s = "Composite Position Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_SymmetryTolerance:
                    s = "Symmetry Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_ConcentricityTolerance:
                    s = "Concentricity Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_LineProfileTolerance:
                    s = "Line Profile Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CompositeLineProfileTolerance:
                    s = "Composite Line Profile Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_SurfaceProfileTolerance:
                    s = "Surface Profile Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CompositeSurfaceProfileTolerance:
                    s = "Composite Surface Profile Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_AngularityTolerance:
                    s = "Angularity Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_ParallelismTolerance:
                    s = "Parallelism Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_PerpendicularityTolerance:
                    s = "Perpendicularity Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_TotalRunoutTolerance:
                    s = "Total Runout Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CircularRunoutTolerance:
                    s = "Circular Runout Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_FlatnessTolerance:
                    s = "Flatness Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CircularityTolerance:
                    s = "Circularity Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_CylindricityTolerance:
                    s = "Cylindricity Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_StraightnessTolerance:
                    s = "Straightness Tolerance";
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_TangencyTolerance:
                    s = "Tangency Tolerance";
                    break;
                default:
                    s = "Unknown";
                    break;
            }
            return s;
        }

        /// <summary>
        /// Writes the attributes common to every annotation type. The three flags are recorded as
        /// the raw values the API returns.
        /// </summary>
        private static void WriteAnnotationDataToCad(IDimXpertAnnotation dimXAnno, ICadGdtAnnotation anno)
        {
            SWImporter.AddImportedAttribute(anno, "DimXpert Annotation Name", dimXAnno.Name);
            SWImporter.AddImportedAttribute(anno, "DimXpert Annotation Type", GetDimXpertAnnotationTypeString(dimXAnno));
            SWImporter.AddImportedAttribute(anno, "Is To Be Inspected", dimXAnno.IsToBeInspected());
            SWImporter.AddImportedAttribute(anno, "Is Statistical", dimXAnno.IsStatistical());
            SWImporter.AddImportedAttribute(anno, "Is FreeState", dimXAnno.IsFreeState());
        }

        /// <summary>
        /// A datum annotation contributes only its identifier. Tolerances that reference this datum
        /// print the same identifier through TranslateDatumSetToCad.
        /// </summary>
        private static void WriteDatumDataToCad(IDimXpertDatum dimXAnno, ICadGdtAnnotation anno)
        {
            SWImporter.AddImportedAttribute(anno, "Datum Label", dimXAnno.Identifier);
        }

        /// <summary>
        /// Shared tail of every geometric tolerance writer. It records the tolerance value with a
        /// "mm" suffix and then the primary, secondary and tertiary datum references.
        /// </summary>
        private static void WriteToleranceDataToCad(IDimXpertTolerance dimXAnno, ICadGdtAnnotation anno)
        {
            // The number is formatted with the current culture, so the decimal separator follows
            // the machine's locale. For example, 0.05 becomes "0.05mm" under an English culture
            // and "0,05mm" under a German one.
            SWImporter.AddImportedAttribute(anno, "DimXpert Geometric Tolerance",
                String.Format(CultureInfo.CurrentCulture, "{0}mm", dimXAnno.Tolerance));
            TranslatePrimarySecondaryTertiaryDatumsToCad(dimXAnno, anno);
        }
        
        /// <summary>
        /// Writes position-specific data first: maximum tolerance, zone type, an optional planar
        /// zone vector, an optional projected zone and the material condition. It then appends the
        /// common tolerance data.
        /// </summary>
        private static void WritePositionToleranceDataToCad(IDimXpertPositionTolerance dimXAnno, ICadGdtAnnotation anno)
        {
            double vx = 0, vy = 0, vz = 0;
            bool set;
            double maxTol;
            // The call is evaluated before set is read on the right of the non-short-circuit &.
            // The result is therefore true only when the method returns true and also reports
            // through its out flag that a maximum tolerance exists. A true return with the flag
            // false writes nothing.
            set = dimXAnno.GetMaxTolerance(out set, out maxTol) & set;

            if (set)
                SWImporter.AddImportedAttribute(anno, "Maximum Tolerance",
                    string.Format(CultureInfo.CurrentCulture, "{0}mm", maxTol));
            // The zone label is kept in a variable because the planar test below compares against
            // this text rather than the enum. Renaming the "Planar" label in GetZoneTypeString
            // would stop zone vectors from being written.
            string zoneType = GetZoneTypeString(dimXAnno.ZoneType);
            SWImporter.AddImportedAttribute(anno, "Zone Type", zoneType);
            // The && short-circuit means GetPlanarZoneVector is called only for planar zones. The
            // vector is written only if that call succeeds.
            if (zoneType == "Planar" && dimXAnno.GetPlanarZoneVector(out vx, out vy, out vz))
            {
                SWImporter.AddImportedAttribute(anno, "Zone Vector", GetDoubleTriple(vx, vy, vz));
            }
            bool tol = false;
            double projZone;
            // Same pattern as the maximum tolerance: the projected zone is written only when both
            // the return value and the out flag are true. The height is formatted by
            // GetDoublePosition, so it has no unit suffix.
            if ((tol = dimXAnno.GetProjectedZone(out tol, out projZone) & tol))
            {
                SWImporter.AddImportedAttribute(anno, "Projected Zone", GetDoublePosition(projZone));
            }
            SWImporter.AddImportedAttribute(anno, "Material Condition Modifier", GetModifierString(dimXAnno.Modifier));
            // Called last, so the tolerance value and datum attributes follow the
            // position-specific ones.
            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
        }

        /// <summary>
        /// Composite position tolerances carry an upper and a lower tier. This writer records the
        /// position data of the upper tier, the lower tier's maximum tolerance, modifier and
        /// tolerance, then the common data, and finally which datums repeat in the lower tier.
        /// </summary>
        private static void WriteCPositionToleranceDataToCad(IDimXpertCompositePositionTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            double vx = 0, vy = 0, vz = 0;
            bool set = false;
            double maxTol = 0;

            // set was initialised to false, but the out argument overwrites it before it is read.
            // The combined test still needs both the return value and the flag to be true.
            set = dimXAnno.GetMaxTolerance(out set, out maxTol) & set;

            if (set)
                SWImporter.AddImportedAttribute(anno, "Maximum Tolerance",
                    string.Format(CultureInfo.CurrentCulture, "{0}mm", maxTol));

            // Resetting set is harmless because the next call assigns it through out before use.
            // The lower-tier maximum tolerance is tested in the same way as the upper one.
            set = false;
            double maxTolLowerTier;
            set = dimXAnno.GetMaxToleranceLowerTier(out set, out maxTolLowerTier) & set;

            if (set)
                SWImporter.AddImportedAttribute(anno, "Maximum Tolerance Lower Tier",
                    string.Format(CultureInfo.CurrentCulture, "{0}mm", maxTolLowerTier));

            string zoneType = GetZoneTypeString(dimXAnno.ZoneType);
            SWImporter.AddImportedAttribute(anno, "Zone Type", zoneType);
            // As in the plain position writer, the zone vector depends on the label text being
            // exactly "Planar".
            if (zoneType == "Planar" && dimXAnno.GetPlanarZoneVector(out vx, out vy, out vz))
            {
                SWImporter.AddImportedAttribute(anno, "Zone Vector", GetDoubleTriple(vx, vy, vz));
            }
            bool tol = false;
            double projZone;
            if ((tol = dimXAnno.GetProjectedZone(out tol, out projZone) & tol))
            {
                SWImporter.AddImportedAttribute(anno, "Projected Zone", GetDoublePosition(projZone));
            }
            // Upper and lower tiers can carry different material conditions, so both are written
            // under separate attribute names.
            SWImporter.AddImportedAttribute(anno, "Material Condition Modifier", GetModifierString(dimXAnno.Modifier));
            SWImporter.AddImportedAttribute(anno, "Material Condition Modifier Lower Tier",
                GetModifierString(dimXAnno.ModifierLowerTier));
            // The lower-tier tolerance is always written, even when zero, using the same
            // current-culture "mm" format as the upper tier.
            SWImporter.AddImportedAttribute(anno, "Tolerance Lower Tier", string.Format(CultureInfo.CurrentCulture, "{0}mm",
                dimXAnno.ToleranceLowerTier));

            // The upper-tier tolerance and its full datum sets come from the shared writer. The
            // attributes after it record only whether each datum level is repeated in the lower
            // tier.
            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);

            // These three values are passed through as the API returns them, one per datum level.
            SWImporter.AddImportedAttribute(anno, "Primary In Lower Tier Repeated",
                dimXAnno.PrimaryInLowerTier);
            SWImporter.AddImportedAttribute(anno, "Secondary In Lower Tier Repeated",
                dimXAnno.SecondaryInLowerTier);
            SWImporter.AddImportedAttribute(anno, "Tertiary In Lower Tier Repeated",
                dimXAnno.TertiaryInLowerTier);
        }

        /// <summary>
        /// Symmetry writes its maximum tolerance and modifier, then the common tolerance data, and
        /// last an optional zone direction vector.
        /// </summary>
        private static void WriteSymmetryToleranceDataToCad(IDimXpertSymmetryTolerance dimXAnno, ICadGdtAnnotation anno)
        {
            bool set = false;
            double maxTol = 0;

            // Written only when the call succeeds and its out flag confirms that a maximum
            // tolerance is set.
            set = dimXAnno.GetMaxTolerance(out set, out maxTol) & set;

            if (set)
                SWImporter.AddImportedAttribute(anno, "Maximum Tolerance",
                    string.Format(CultureInfo.CurrentCulture, "{0}mm", maxTol));
            SWImporter.AddImportedAttribute(anno, "Material Condition Modifier", GetModifierString(dimXAnno.Modifier));

            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);

            double dx = 0, dy = 0, dz = 0;
            // The direction is added only when GetZoneDirection returns true. The three components
            // are joined by GetDoubleTriple in invariant culture.
            if (dimXAnno.GetZoneDirection(out dx, out dy, out dz))
            {
                SWImporter.AddImportedAttribute(anno, "Zone Direction", GetDoubleTriple(dx, dy, dz));
            }
        }

        /// <summary>
        /// Concentricity records only the optional maximum tolerance and the material condition
        /// before the shared tolerance data.
        /// </summary>
        private static void WriteConcentricityToleranceDataToCad(IDimXpertConcentricityTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            bool set = false;
            double maxTol = 0;

            // Same combined return-and-flag test as in the other tolerance writers.
            set = dimXAnno.GetMaxTolerance(out set, out maxTol) & set;

            if (set)
                SWImporter.AddImportedAttribute(anno, "Maximum Tolerance",
                    string.Format(CultureInfo.CurrentCulture, "{0}mm", maxTol));
            SWImporter.AddImportedAttribute(anno, "Material Condition Modifier", GetModifierString(dimXAnno.Modifier));

            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
        }

        /// <summary>
        /// Kept as its own method so the dispatcher has one entry per annotation type. It adds
        /// nothing beyond the common tolerance data.
        /// </summary>
        private static void WriteCircularRunoutToleranceDataToCad(IDimXpertTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            WriteToleranceDataToCad(dimXAnno, anno);
        }

        /// <summary>
        /// Circularity writes only the common tolerance data.
        /// </summary>
        private static void WriteCircularityToleranceDataToCad(IDimXpertTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            WriteToleranceDataToCad(dimXAnno, anno);
        }

        /// <summary>
        /// A line profile adds its outer tolerance value and an optional planar zone vector before
        /// the common data.
        /// </summary>
        private static void WriteLineProfileToleranceDataToCad(IDimXpertLineProfileTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            // The outer tolerance is always written and uses the same current-culture "mm" format
            // as the main tolerance.
            SWImporter.AddImportedAttribute(anno, "Outer Tolerance",
                string.Format(CultureInfo.CurrentCulture, "{0}mm", dimXAnno.OuterToleranceValue));
            double x = 0, y = 0, z = 0;
            // Unlike the position writers, there is no zone type check here. The vector is written
            // whenever GetPlanarZoneVector returns true.
            if (dimXAnno.GetPlanarZoneVector(out x, out y, out z))
            {
                SWImporter.AddImportedAttribute(anno, "Zone Vector", GetDoubleTriple(x, y, z));
            }

            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
        }

        /// <summary>
        /// The composite line profile writes outer tolerances and the tolerance for both tiers,
        /// then the optional zone vector, the common data, and the lower-tier datum repeat values.
        /// </summary>
        private static void WriteLineCProfileToleranceDataToCad(IDimXpertCompositeLineProfileTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            SWImporter.AddImportedAttribute(anno, "Outer Tolerance",
                string.Format(CultureInfo.CurrentCulture, "{0}mm", dimXAnno.OuterToleranceValue));
            SWImporter.AddImportedAttribute(anno, "Outer Tolerance Lower Tier",
                string.Format(CultureInfo.CurrentCulture, "{0}mm", dimXAnno.OuterToleranceValueLowerTier));
            SWImporter.AddImportedAttribute(anno, "Tolerance Lower Tier", string.Format(CultureInfo.CurrentCulture, "{0}mm",
                dimXAnno.ToleranceLowerTier));
            double x = 0, y = 0, z = 0;
            if (dimXAnno.GetPlanarZoneVector(out x, out y, out z))
            {
                SWImporter.AddImportedAttribute(anno, "Zone Vector", GetDoubleTriple(x, y, z));
            }

            // The shared writer supplies the upper-tier tolerance and datums. The lower-tier datum
            // values follow it.
            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);

            // The attribute names here omit the word "Repeated" used by the composite position
            // writer, so readers of these attributes must match the exact names each writer
            // produces.
            SWImporter.AddImportedAttribute(anno, "Primary In Lower Tier",
                dimXAnno.PrimaryInLowerTier);
            SWImporter.AddImportedAttribute(anno, "Secondary In Lower Tier",
                dimXAnno.SecondaryInLowerTier);
            SWImporter.AddImportedAttribute(anno, "Tertiary In Lower Tier",
                dimXAnno.TertiaryInLowerTier);
        }

        /// <summary>
        /// A surface profile adds only its outer tolerance before the common tolerance data.
        /// </summary>
        private static void WriteSurfaceProfileToleranceDataToCad(IDimXpertSurfaceProfileTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            SWImporter.AddImportedAttribute(anno, "Outer Tolerance",
                string.Format(CultureInfo.CurrentCulture, "{0}mm", dimXAnno.OuterToleranceValue));

            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
        }
        /// <summary>
        /// Mirrors the composite line profile writer but has no planar zone vector.
        /// </summary>
        private static void WriteSurfaceCProfileToleranceDataToCad(IDimXpertCompositeSurfaceProfileTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            SWImporter.AddImportedAttribute(anno, "Outer Tolerance",
                string.Format(CultureInfo.CurrentCulture, "{0}mm", dimXAnno.OuterToleranceValue));
            SWImporter.AddImportedAttribute(anno, "Outer Tolerance Lower Tier",
                string.Format(CultureInfo.CurrentCulture, "{0}mm", dimXAnno.OuterToleranceValueLowerTier));
            SWImporter.AddImportedAttribute(anno, "Tolerance Lower Tier", string.Format(CultureInfo.CurrentCulture, "{0}mm",
               dimXAnno.ToleranceLowerTier));
            
            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);

            // Lower-tier datum values are written after the common data, under the same names the
            // composite line profile uses.
            SWImporter.AddImportedAttribute(anno, "Primary In Lower Tier",
                dimXAnno.PrimaryInLowerTier);
            SWImporter.AddImportedAttribute(anno, "Secondary In Lower Tier",
                dimXAnno.SecondaryInLowerTier);
            SWImporter.AddImportedAttribute(anno, "Tertiary In Lower Tier",
                dimXAnno.TertiaryInLowerTier);
        }

        /// <summary>
        /// Handles angularity, parallelism and perpendicularity through the shared orientation
        /// interface. The type argument from the dispatcher decides the "Orientation Type" label.
        /// </summary>
        private static void WriteOrientationToleranceDataToCad(IDimXpertOrientationTolerance dimXAnno,
            ICadGdtAnnotation anno, swDimXpertAnnotationType_e type)
        {
            // If any other type were passed, no orientation label would be written, but the rest
            // of the method would still run.
            switch (type)
            {
                case swDimXpertAnnotationType_e.swDimXpertAnno_PerpendicularityTolerance:
                    SWImporter.AddImportedAttribute(anno, "Orientation Type", "Perpendicularity");
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_ParallelismTolerance:
                    SWImporter.AddImportedAttribute(anno, "Orientation Type", "Parallelism");
                    break;
                case swDimXpertAnnotationType_e.swDimXpertAnno_AngularityTolerance:
                    SWImporter.AddImportedAttribute(anno, "Orientation Type", "Angularity");
                    break;
            }

            double dimXReent;

            // Only cylindrical and planar zones are handled. Any other zone type writes no "Zone
            // Type" attribute.
            switch (dimXAnno.ZoneType)
            {
                case swDimXpertOrientationZoneType_e.swDimXpertOrientationZone_Cylindrical:
                    SWImporter.AddImportedAttribute(anno, "Zone Type", "Cylindrical");
                    break;
                case swDimXpertOrientationZoneType_e.swDimXpertOrientationZone_Planar:
                    SWImporter.AddImportedAttribute(anno, "Zone Type", "Planar");
                    double zx = 0, zy = 0, zz = 0;
                    // Only the planar branch asks for a zone vector, and it writes the vector only
                    // if the call succeeds.
                    if (dimXAnno.GetPlanarZoneVector(out zx, out zy, out zz))
                    {
                        SWImporter.AddImportedAttribute(anno, "Zone Vector", GetDoubleTriple(zx, zy, zz));
                    }

                    break;
            }

            bool set = false;
            double maxTol = 0;

            // The assignment inside the condition combines the return value with the out flag. The
            // maximum tolerance is written only when both are true.
            if ((set = dimXAnno.GetMaxTolerance(out set, out maxTol) & set))
            {
                SWImporter.AddImportedAttribute(anno, "Maximum Tolerance",
                    string.Format(CultureInfo.CurrentCulture, "{0}mm", maxTol));
            }

            SWImporter.AddImportedAttribute(anno, "Material Condition Modifier", GetModifierString(dimXAnno.Modifier));
            bool tol = false;

            // dimXReent receives the projected zone height. It is written without a unit through
            // GetDoublePosition, and only when the return value and the out flag are both true.
            if ((tol = dimXAnno.GetProjectedZone(out tol, out dimXReent) & tol))
            {
                SWImporter.AddImportedAttribute(anno, "Projected Zone", GetDoublePosition(dimXReent));
            }

            // The tangent plane flag is always written, before the common tolerance data.
            SWImporter.AddImportedAttribute(anno, "Is Tangent Plane", dimXAnno.IsTangentPlane());

            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
        }

        /// <summary>
        /// Flatness may carry a per-unit-area restriction. This writer records it when present and
        /// then the common tolerance data.
        /// </summary>
        private static void WriteFlatnessToleranceDataToCad(IDimXpertFlatnessTolerance dimXAnno, ICadGdtAnnotation anno)
        {
            bool setPerUnitArea = false;
            double x = 0, y = 0, z = 0, a = 0, b = 0;

            // GetPerUnitArea returns five values. The code uses the first two as length and width
            // and the last three as a direction vector. All are written only when the return value
            // and the out flag are both true.
            if ((setPerUnitArea = dimXAnno.GetPerUnitArea(out setPerUnitArea, out x, out y, out z, out a, out b) & setPerUnitArea))
            {
                // Length and width are passed as raw doubles, so they carry no unit text, unlike
                // the formatted tolerances.
                SWImporter.AddImportedAttribute(anno, "Per Unit Area Length", x);
                SWImporter.AddImportedAttribute(anno, "Per Unit Area Width", y);
                SWImporter.AddImportedAttribute(anno, "Per Unit Area Direction", GetDoubleTriple(z, a, b));
            }

            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
        }

        /// <summary>
        /// Total runout writes only the common tolerance data.
        /// </summary>
        private static void WriteTotalRunoutToleranceDataToCad(IDimXpertTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            WriteToleranceDataToCad(dimXAnno, anno);
        }

        /// <summary>
        /// Cylindricity writes only the common tolerance data.
        /// </summary>
        private static void WriteCylindricityToleranceDataToCad(IDimXpertTolerance dimXAnno,
            ICadGdtAnnotation anno)
        {
            WriteToleranceDataToCad(dimXAnno, anno);
        }

        /// <summary>
        /// Straightness records its zone type, a zone vector for surface straightness, the material
        /// modifier, an optional maximum tolerance, the common data and an optional per-unit
        /// length.
        /// </summary>
        private static void WriteStraightnessToleranceDataToCad(IDimXpertStraightnessTolerance dimXAnno, ICadGdtAnnotation anno)
        {
            // Zone types not listed write no "Zone Type" attribute. Only the surface case asks for
            // a vector.
            switch (dimXAnno.ZoneType)
            {
                case swDimXpertStraightnessZoneType_e.swDimXpertStraightnessZone_Cylindrical:
                    SWImporter.AddImportedAttribute(anno, "Zone Type", "Cylindrical");
                    break;
                case swDimXpertStraightnessZoneType_e.swDimXpertStraightnessZone_PlanarMedian:
                    SWImporter.AddImportedAttribute(anno, "Zone Type", "Planar Median");
                    break;
                case swDimXpertStraightnessZoneType_e.swDimXpertStraightnessZone_Surface:
                    SWImporter.AddImportedAttribute(anno, "Zone Type", "Surface Straightness");
                    double x = 0, y = 0, z = 0;
                    if (dimXAnno.GetPlanarZoneVector(out x, out y, out z))
                    {
                        SWImporter.AddImportedAttribute(anno, "Zone Vector", GetDoubleTriple(x, y, z));
                    }

                    break;
            }
            // The attribute name is "Material Modifier" here, while the other writers use
            // "Material Condition Modifier".
            SWImporter.AddImportedAttribute(anno, "Material Modifier", GetModifierString(dimXAnno.Modifier));

            bool set = false;
            // dimXReturn holds the maximum tolerance first and is reused later for the per-unit
            // length. The second call overwrites it only after the first value has been written.
            double dimXReturn;

            if ((set = dimXAnno.GetMaxTolerance(out set, out dimXReturn) & set))
            {
                SWImporter.AddImportedAttribute(anno, "Maximum Tolerance",
                    String.Format(CultureInfo.CurrentCulture, "{0}mm", dimXReturn));
            }

            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
            bool tol = false;

            // The per-unit length is written as a raw double with no unit, and only when the
            // return value and the out flag are both true.
            if ((tol = dimXAnno.GetPerUnitLength(out tol, out dimXReturn) & tol))
            {
                SWImporter.AddImportedAttribute(anno, "Per Unit Length Distance", dimXReturn);
            }
        }

        /// <summary>
        /// Tangency records the name of its origin feature and then the common tolerance data.
        /// OriginFeature is dereferenced directly, so it must not be null here.
        /// </summary>
        private static void WriteTangencyToleranceDataToCad(IDimXpertTangencyTolerance dimXAnno, ICadGdtAnnotation anno)
        {
            SWImporter.AddImportedAttribute(anno, "Origin Feature", dimXAnno.OriginFeature.Name);
            WriteToleranceDataToCad(dimXAnno as IDimXpertTolerance, anno);
        }

        /// <summary>
        /// Shared writer for size and location dimensions. rads selects degree conversion: when
        /// true, angular values are multiplied by 360 / (2π), about 57.2958, so 0.5 becomes about
        /// 28.6479. When false the factor is 1 and lengths get a "mm" suffix.
        /// </summary>
        private static void WriteDimensionToleranceDataToCad(IDimXpertDimensionTolerance dimXAnno, ICadGdtAnnotation anno,
            bool rads)
        {
            // The factor is applied to the nominal value and to the limit and plus/minus values
            // below, so all of them end up in the same unit.
            double piFactor = rads ? 360 / (2 * Math.PI) : 1;

            // In angular mode the nominal value has no unit suffix. In linear mode it reads like
            // "12.5mm", formatted with the current culture.
            SWImporter.AddImportedAttribute(anno, "Nominal Value",
                String.Format(CultureInfo.CurrentCulture, (rads ? "{0}" : "{0}mm"), dimXAnno.GetNominalValue() * piFactor));
            switch (dimXAnno.DimensionType)
            {
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_Block:
                    SWImporter.AddImportedAttribute(anno, "Dimension Type", "Block Tolerance");
                    break;
                // For established dimensions the dimension's own type does not give the label. The
                // block tolerance type of the whole part, read from the static part field, decides
                // it instead.
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_Established:
                    // Block tolerance types other than the two listed write no "Dimension Type"
                    // attribute at all.
                    switch (part.GetBlockTolerances().Type)
                    {
                        case swDimXpertBlockToleranceType_e.swDimXpertAnno_Dim_BlockNoNominal:
                            SWImporter.AddImportedAttribute(anno, "Dimension Type", "Block Tolerance No Nominal");
                            // Decimal places are recorded only for linear dimensions. Angular
                            // dimensions skip this attribute.
                            if (!rads)
                                SWImporter.AddImportedAttribute(anno, "Block Tolerance Decimal Places",
                                    dimXAnno.BlockToleranceDecimalPlaces);
                            break;
                        case swDimXpertBlockToleranceType_e.swDimXpertAnno_Dim_BlockGeneral:
                            SWImporter.AddImportedAttribute(anno, "Dimension Type", "General Tolerance");
                            break;
                    }
                    break;
                // Limits and fits with a nominal value writes only its label. The fit code is
                // written only in the no-nominal case below.
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_LimitAndFits:
                    SWImporter.AddImportedAttribute(anno, "Dimension Type", "Limits And Fits");
                    break;
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_LimitAndFitsNoNom:
                    SWImporter.AddImportedAttribute(anno, "Dimension Type", "Limits And Fits No Nominal");
                    SWImporter.AddImportedAttribute(anno, "Limits And Fits Code", dimXAnno.LimitsAndFitsCode);
                    break;
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_Limit:
                    SWImporter.AddImportedAttribute(anno, "Dimension Type", "LimitDimension");
                    double upLimit = 0, lowLimit = 0;
                    // Both limits are written only when GetUpperAndLowerLimit succeeds. Each is
                    // multiplied by the same factor as the nominal value.
                    if (dimXAnno.GetUpperAndLowerLimit(out upLimit, out lowLimit))
                    {
                        SWImporter.AddImportedAttribute(anno, "Upper Tolerance Limit",
                            String.Format(CultureInfo.CurrentCulture, "{0}mm", upLimit * piFactor));
                        SWImporter.AddImportedAttribute(anno, "Lower Tolerance Limit",
                            String.Format(CultureInfo.CurrentCulture, "{0}mm", lowLimit * piFactor));
                    }
                    
                    break;
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_MAX:
                    SWImporter.AddImportedAttribute(anno, "Dimension Type", "MAX Tolerance");
                    break;
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_MIN:
                    SWImporter.AddImportedAttribute(anno, "Dimension Type", "MIN Tolerance");
                    break;
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_NoTolerance:
                    SWImporter.AddImportedAttribute(anno, "Dimension Type", "No Tolerance");
                    break;
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_PlusMinus:
                    SWImporter.AddImportedAttribute(anno, "Dimension Type", "Plus Minus Dimension");
                    break;
                // Only the no-nominal plus/minus case writes the plus and minus values. The case
                // with a nominal writes just its label.
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_PlusMinusNoNom:
                    SWImporter.AddImportedAttribute(anno, "Dimension Type", "Plus Minus No Nominal");
                    double plus = 0, minus = 0;
                    if (dimXAnno.GetPlusAndMinusTolerance(out plus, out minus))
                    {
                        SWImporter.AddImportedAttribute(anno, "Plus Tolerance",
                            String.Format(CultureInfo.CurrentCulture, "{0}mm", plus * piFactor));
                        SWImporter.AddImportedAttribute(anno, "Minus Tolerance",
                            String.Format(CultureInfo.CurrentCulture, "{0}mm", minus * piFactor));
                    }

                    break;
            }
        }

        /// <summary>
        /// Distance-between dimensions record their origin and toleranced features, each with how
        /// its size is used, plus an optional direction vector and the pattern treatment, before
        /// the shared linear dimension data.
        /// </summary>
        private static void WriteDistanceBetweenDimToleranceDataToCad(IDimXpertDistanceBetweenDimTol dimXAnno,
            ICadGdtAnnotation anno)
        {
            // feat and type are reused for both lookups. Each successful call overwrites them
            // before they are read, and a failed call skips its attribute.
            DimXpertFeature feat = null;
            swDimXpertDistanceFosUsage_e type = 0;
            if (dimXAnno.GetOriginFeature(out feat, out type))
            {
                // The value pairs the feature name with a usage label. For example, a feature
                // named F1 measured from its center becomes "F1 @ Center".
                SWImporter.AddImportedAttribute(anno, "Origin Feature", String.Format(CultureInfo.CurrentCulture, "{0} @ {1}",
                    feat.Name, GetDistanceFosUsageString((type))));
            }
            if (dimXAnno.GetFeature(out feat, out type))
            {
                SWImporter.AddImportedAttribute(anno, "Tolerance Feature", String.Format(CultureInfo.CurrentCulture,
                    "{0} @ {1}", feat.Name,
                    GetDistanceFosUsageString(type)));
            }
            double x = 0, y = 0, z = 0;
            if (dimXAnno.GetDirectionVector(out x, out y, out z))
            {
                SWImporter.AddImportedAttribute(anno, "Direction Vector", GetDoubleTriple(x, y, z));
            }
            SWImporter.AddImportedAttribute(anno, "Pattern Treatment", GetPatternTreatmentTypeString(dimXAnno.PatternTreatment));

            // Distance values are always treated as linear, so they keep the "mm" suffix and no
            // degree conversion.
            WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, false);
        }

        /// <summary>
        /// Counterbore dimensions add the reference feature name when one exists, then the shared
        /// linear dimension data.
        /// </summary>
        private static void WriteCounterBoreDimToleranceDataToCad(IDimXpertCounterBoreDimTol dimXAnno,
            ICadGdtAnnotation anno)
        {
            // The null check means counterbores without a reference feature simply leave out the
            // attribute.
            if (dimXAnno.ReferenceFeature != null)
            {
                SWImporter.AddImportedAttribute(anno, "Reference Feature", dimXAnno.ReferenceFeature.Name);
            }

            WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, false);
        }

        /// <summary>
        /// Depth dimensions follow the same pattern: an optional reference feature, then linear
        /// dimension data.
        /// </summary>
        private static void WriteDepthDimToleranceDataToCad(IDimXpertDepthDimTol dimXAnno, ICadGdtAnnotation anno)
        {
            if (dimXAnno.ReferenceFeature != null)
            {
                SWImporter.AddImportedAttribute(anno, "Reference Feature", dimXAnno.ReferenceFeature.Name);
            }

            WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, false);
        }

        /// <summary>
        /// Countersink diameter dimensions follow the same pattern as counterbore and depth.
        /// </summary>
        private static void WriteCounterSinkDiameterDimToleranceDataToCad(IDimXpertCounterSinkDiameterDimTol dimXAnno,
            ICadGdtAnnotation anno)
        {
            if (dimXAnno.ReferenceFeature != null)
            {
                SWImporter.AddImportedAttribute(anno, "Reference Feature", dimXAnno.ReferenceFeature.Name);
            }

            WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, false);
        }

        /// <summary>
        /// Chamfer dimensions can be either an angle or a linear distance. The chamfer type decides
        /// both the label and whether the shared writer converts values to degrees.
        /// </summary>
        private static void WriteChamferDimToleranceDataToCad(IDimXpertChamferDimTol dimXAnno, ICadGdtAnnotation anno)
        {
            // Stays false for both linear distance types and for any unlisted chamfer type, so
            // those are written as millimetres.
            bool rads = false;

            switch (dimXAnno.ChamferType)
            {
                case swDimXpertChamferDimensionType_e.swDimXpertChamferDim_Angle:
                    SWImporter.AddImportedAttribute(anno, "Chamfer Dimension Type", "Angle");
                    rads = true;
                    break;
                case swDimXpertChamferDimensionType_e.swDimXpertChamferDim_LinearDist1:
                    SWImporter.AddImportedAttribute(anno, "Chamfer Dimension Type", "Linear Distance1");
                    break;
                case swDimXpertChamferDimensionType_e.swDimXpertChamferDim_LinearDist2:
                    SWImporter.AddImportedAttribute(anno, "Chamfer Dimension Type", "Linear Distance2");
                    break;
            }

            // Called with the rads value chosen above. For example, an angle chamfer with a
            // nominal of 0.785398 is written as about 45.
            WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, rads);
        }

        /// <summary>
        /// Angle-between dimensions record the origin feature, the supplement flag and an optional
        /// direction vector, then always go through the shared writer in degree mode.
        /// </summary>
        private static void WriteAngleBetweenDimToleranceDataToCad(IDimXpertAngleBetweenDimTol dimXAnno,
            ICadGdtAnnotation anno)
        {
            // OriginFeature is dereferenced without a check, so it must be present for this
            // annotation type.
            SWImporter.AddImportedAttribute(anno, "Origin Feature", dimXAnno.OriginFeature.Name);
            SWImporter.AddImportedAttribute(anno, "Evaluate Supplement Angle", dimXAnno.Supplement);
            double x = 0, y = 0, z = 0;
            if (dimXAnno.GetDirectionVector(out x, out y, out z))
            {
                SWImporter.AddImportedAttribute(anno, "Direction Vector", GetDoubleTriple(x, y, z));
            }

            WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, true);
        }

        /// <summary>
        /// Countersink angles use the same reference feature pattern as the other hole dimensions,
        /// but they are written in degree mode.
        /// </summary>
        private static void WriteCounterSinkAngleDimToleranceDataToCad(IDimXpertCounterSinkAngleDimTol dimXAnno,
            ICadGdtAnnotation anno)
        {
            if (dimXAnno.ReferenceFeature != null)
            {
                SWImporter.AddImportedAttribute(anno, "Reference Feature", dimXAnno.ReferenceFeature.Name);
            }

            WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, true);
        }

        /// <summary>
        /// Gives the label for how a dimension applies to a pattern. Values other than the two
        /// listed become "Unknown".
        /// </summary>
        private static string GetPatternTreatmentTypeString(swDimXpertPatternTreatmentType_e type)
        {
            switch (type)
            {
                case swDimXpertPatternTreatmentType_e.swDimXpertPatternTreatment_CircularPattern:
                    return "Circular Pattern";
                case swDimXpertPatternTreatmentType_e.swDimXpertPatternTreatment_Individual:
                    return "Individual Features";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Radius dimensions add the pattern treatment before the shared linear dimension data.
        /// </summary>
        private static void WriteRadiusDimToleranceDataToCad(IDimXpertRadiusDimTol dimXAnno, ICadGdtAnnotation anno)
        {
            SWImporter.AddImportedAttribute(anno, "Pattern Treatment", GetPatternTreatmentTypeString(dimXAnno.PatternTreatment));
            WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, false);
        }

        /// <summary>
        /// The diameter writer records the pattern treatment and the independency and envelope
        /// flags. It does not call WriteDimensionToleranceDataToCad, so no nominal value or
        /// dimension type is written for diameters.
        /// </summary>
        private static void WriteDiameterDimToleranceDataToCad(IDimXpertDiameterDimTol dimXAnno, ICadGdtAnnotation anno)
        {
            SWImporter.AddImportedAttribute(anno, "Pattern Treatment", GetPatternTreatmentTypeString(dimXAnno.PatternTreatment));
            SWImporter.AddImportedAttribute(anno, "Independency Requirement", dimXAnno.IndependencyRequirement);
            SWImporter.AddImportedAttribute(anno, "Envelope Requirement", dimXAnno.EnvelopeRequirement);
        }

        /// <summary>
        /// The composite distance-between writer handles a second, intra-feature tolerance
        /// alongside the main one. It writes origin, toleranced and intra features, the direction,
        /// and intra-feature tolerance details, then the main dimension data through the shared
        /// writer.
        /// </summary>
        private static void WriteCompositeDistanceBetweenDimToleranceDataToCad(IDimXpertCompositeDistanceBetweenDimTol dimXAnno, ICadGdtAnnotation anno)
        {
            DimXpertFeature feat = null;
            swDimXpertDistanceFosUsage_e type = 0;
            if (dimXAnno.GetOriginFeature(out feat, out type))
            {
                SWImporter.AddImportedAttribute(anno, "Origin Feature", String.Format(CultureInfo.CurrentCulture, "{0} @ {1}",
                    feat.Name, GetDistanceFosUsageString((type))));
            }
            if (dimXAnno.GetFeature(out feat, out type))
            {
                SWImporter.AddImportedAttribute(anno, "Tolerance Feature", String.Format(CultureInfo.CurrentCulture,
                    "{0} @ {1}", feat.Name,
                    GetDistanceFosUsageString(type)));
            }
            double x = 0, y = 0, z = 0;
            if (dimXAnno.GetDirectionVector(out x, out y, out z))
            {
                SWImporter.AddImportedAttribute(anno, "Direction Vector", GetDoubleTriple(x, y, z));
            }
            // The intra-feature nominal value is written only when GetIntraFeature succeeds, and
            // it is passed as a raw double with no unit.
            if (dimXAnno.GetIntraFeature(out feat, out type))
            {
                SWImporter.AddImportedAttribute(anno, "Intra Feature Name", String.Format(CultureInfo.CurrentCulture,
                    "{0} @ {1}", feat.Name,
                    GetDistanceFosUsageString(type)));
                SWImporter.AddImportedAttribute(anno, "Intra Feature Nominal Value", dimXAnno.GetNominalValueIntraFeature());
            }
            // The intra-feature type is chosen separately from the main dimension type. Types not
            // listed write no intra-feature attributes.
            switch (dimXAnno.DimensionTypeIntraFeature)
            {
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_PlusMinusNoNom:
                    SWImporter.AddImportedAttribute(anno, "Intra Feature Dimension Type", "Plus Minus No Nominal");
                    double plus = 0, minus = 0;
                    if (dimXAnno.GetPlusAndMinusToleranceIntraFeature(out plus, out minus))
                    {
                        // These intra-feature values are not scaled and always get "mm". They use
                        // the same names, "Plus Tolerance" and "Minus Tolerance", that the shared
                        // writer uses for a no-nominal plus/minus main dimension.
                        SWImporter.AddImportedAttribute(anno, "Plus Tolerance", String.Format(CultureInfo.CurrentCulture, "{0}mm", plus));
                        SWImporter.AddImportedAttribute(anno, "Minus Tolerance", String.Format(CultureInfo.CurrentCulture, "{0}mm", minus));
                    }
                    break;
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_LimitAndFitsNoNom:
                    SWImporter.AddImportedAttribute(anno, "Intra Feature Dimension Type", "Limits And Fits No Nominal");
                    SWImporter.AddImportedAttribute(anno, "Limits And Fits Code", dimXAnno.LimitsAndFitsCodeIntraFeature);
                    break;
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_Limit:
                    SWImporter.AddImportedAttribute(anno, "Intra Feature Dimension Type", "Limit Dimension");
                    double upLimit = 0, loLimit = 0; 
                    if (dimXAnno.GetUpperAndLowerLimitIntraFeature(out upLimit, out loLimit))
                    {
                        SWImporter.AddImportedAttribute(anno, "Upper Tolerance Limit", String.Format(CultureInfo.CurrentCulture, "{0}mm", upLimit));
                        SWImporter.AddImportedAttribute(anno, "Lower Tolerance Limit", String.Format(CultureInfo.CurrentCulture, "{0}mm", loLimit));
                    }
                        
                    break;
                // As in the shared writer, established intra-feature dimensions take their label
                // from the part's block tolerance type, read from the static part field.
                case swDimXpertDimensionToleranceType_e.swDimXpertAnno_Dim_Established:
                    switch (part.GetBlockTolerances().Type)
                    {
                        case swDimXpertBlockToleranceType_e.swDimXpertAnno_Dim_BlockNoNominal:
                            SWImporter.AddImportedAttribute(anno, "Intra Feature Dimension Type", "Block Tolerance No Nominal");
                            // Unlike the shared writer, this has no linear check, because
                            // composite distances are always linear here.
                            SWImporter.AddImportedAttribute(anno, "Intra Feature Block Tolerance Decimal Places", dimXAnno.BlockToleranceDecimalPlacesIntraFeature);
                            break;
                        case swDimXpertBlockToleranceType_e.swDimXpertAnno_Dim_BlockGeneral:
                            SWImporter.AddImportedAttribute(anno, "Intra Feature Dimension Type", "General Tolerance");
                            break;
                    }
                    break;
            }
            // The main dimension's nominal and type are written last, in linear mode.
            WriteDimensionToleranceDataToCad(dimXAnno as IDimXpertDimensionTolerance, anno, false);
        }

        /// <summary>
        /// Writes the three datum levels in fixed order, each under its own attribute name. Every
        /// datum array is paired with a modifier array taken from the same tolerance.
        /// </summary>
        private static void TranslatePrimarySecondaryTertiaryDatumsToCad(IDimXpertTolerance dimXAnno, ICadGdtAnnotation anno)
        {
            TranslateDatumSetToCad((Array) dimXAnno.GetPrimaryDatums(), (Array) dimXAnno.GetPrimaryDatumModifiers(),
                "Primary Datum", anno);
            TranslateDatumSetToCad((Array) dimXAnno.GetSecondaryDatums(), (Array) dimXAnno.GetSecondaryDatumModifiers(),
                "Secondary Datum", anno);
            TranslateDatumSetToCad((Array) dimXAnno.GetTertiaryDatums(), (Array) dimXAnno.GetTertiaryDatumModifiers(),
                "Tertiary Datum", anno);
        }
        /// <summary>
        /// Builds one text value for a datum level by joining each datum identifier with its
        /// material condition. The two arrays are read in parallel by index, so mods must have at
        /// least as many entries as datums.
        /// </summary>
        private static void TranslateDatumSetToCad(Array datums, Array mods, string attribName, ICadGdtAnnotation anno)
        {
            // A null datum array writes no attribute at all, while an empty array writes "None".
            // Callers reading the attributes see those two cases differently.
            if (datums == null)
                return;

            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < datums.Length; i++)
            {
                // Each element is cast to the datum interface, and its Identifier is read below
                // without a null check.
                IDimXpertDatum d = datums.GetValue(i) as IDimXpertDatum;
                // The modifier is read as an int and then turned back into the enum for labelling.
                int t = (int)mods.GetValue(i);
                // The separator goes before every entry except the first. For example, A with
                // maximum material and B with no modifier produce "A @ Maximum Material Condition;
                // B @ No Material Condition Modifier".
                if (builder.Length > 0)
                    builder.Append("; ");
                builder.AppendFormat("{0} @ {1}", d.Identifier, GetModifierString((swDimXpertMaterialConditionModifier_e)t));
            }

            // builder stays empty only when there were no datums, so "None" marks a level with an
            // empty list.
            if (builder.Length > 0)
                SWImporter.AddImportedAttribute(anno, attribName, builder.ToString());
            else
                SWImporter.AddImportedAttribute(anno, attribName, "None");
        }

        /// <summary>
        /// Formats a single value with the current culture and no unit, as used for projected zone
        /// heights.
        /// </summary>
        private static string GetDoublePosition(double x)
        {
            return x.ToString();
        }
        /// <summary>
        /// Turns a material condition enum into its label. Values not listed keep the starting
        /// "Unknown".
        /// </summary>
        private static string GetModifierString(swDimXpertMaterialConditionModifier_e dMod)
        {
            string m = "Unknown";
            switch (dMod)
            {
                case swDimXpertMaterialConditionModifier_e.swDimXpertMaterialCondition_Least:
                    m = "Least Material Condition";
                    break;
                case swDimXpertMaterialConditionModifier_e.swDimXpertMaterialCondition_Maximum:
                    m = "Maximum Material Condition";
                    break;
                case swDimXpertMaterialConditionModifier_e.swDimXpertMaterialCondition_NoModifier:
                    m = "No Material Condition Modifier";
                    break;
                case swDimXpertMaterialConditionModifier_e.swDimXpertMaterialCondition_Regardless:
                    m = "Regardless of Feature Size";
                    break;
            }
            return m;
        }

        /// <summary>
        /// Labels for position zone types. The text "Planar" is compared by the position writers to
        /// decide whether to ask for a zone vector.
        /// </summary>
        private static string GetZoneTypeString(swDimXpertPositionZoneType_e zt)
        {
            string d;
            switch (zt)
            {
                case swDimXpertPositionZoneType_e.swDimXpertPositionZone_Cylindrical:
                    d = "Cylindrical";
                    break;
                case swDimXpertPositionZoneType_e.swDimXpertPositionZone_Planar:
                    d = "Planar";
                    break;
                case swDimXpertPositionZoneType_e.swDimXpertPositionZone_Spherical:
                    d = "Spherical";
                    break;
                case swDimXpertPositionZoneType_e.swDimXpertPositionZone_Boundary:
                    d = "Boundary";
                    break;
                case swDimXpertPositionZoneType_e.swDimXpertPositionZone_RadialPositionArc:
                    d = "Radial Position Arc";
                    break;
                case swDimXpertPositionZoneType_e.swDimXpertPositionZone_RadialPositionPlanar:
                    d = "Radial Position Planar";
                    break;
                default:
                    d = "Unknown";
                    break;
            }
            return d;
        }

        /// <summary>
        /// Labels for how a feature of size is used in a distance, for example its center or its
        /// maximum or minimum side. Any other value is written as "Unknown".
        /// </summary>
        private static string GetDistanceFosUsageString(swDimXpertDistanceFosUsage_e type)
        {
            string usage;
            switch (type)
            {
                case swDimXpertDistanceFosUsage_e.swDimXpertDistance_FosCenter:
                    usage = "Center";
                    break;
                case swDimXpertDistanceFosUsage_e.swDimXpertDistance_Maximum:
                    usage = "Maximum Side";
                    break;
                case swDimXpertDistanceFosUsage_e.swDimXpertDistance_Minimum:
                    usage = "Minimum Side";
                    break;
                default:
                    usage = "Unknown";
                    break;
            }
            return usage;
        }

        /// <summary>
        /// Uses invariant culture so the decimal point is always "." and the ", " separator stays
        /// unambiguous. For example, (1.5, 0, -2) gives "1.5, 0, -2" on any machine.
        /// </summary>
        private static string GetDoubleTriple(double x, double y, double z)
        {
            return String.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", x, y, z);
        }
    }
}
