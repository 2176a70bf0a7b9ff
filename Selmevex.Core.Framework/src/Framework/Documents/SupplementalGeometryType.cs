using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The kind of a supplemental geometry. Documents store the number of the member. Names that
    /// the importers use for the same kind share its value.
    /// </summary>
    public enum SupplementalGeometryType
    {
        /// <summary>
        /// Matches any kind in searches; never the kind of a geometry.
        /// </summary>
        AnyType = -1,

        Unknown = 0,
        GEOMETRY_UNSET = Unknown,

        Point = 1,
        ImportedPoint = Point,
        PointVertex = Point,

        Axis = 2,
        PmiSplitLine = Axis,

        Plane = 3,
        Surface = Plane,
        ImportedPlane = Plane,

        /// <summary>A datum plane read from an NX part.</summary>
        NX_PLANE = Plane,

        Csys = 4,
        DatumCsys = Csys,
        DatumCoordinateSystem = Csys,

        Curve = 5,
        BasicGeometry = Curve,

        BrepCurve = 6,
        DatumBRepCurve = BrepCurve,
        kBrepCurve = BrepCurve,

        Quilt = 7,
        Cosmetic = 8,

        /// <summary>
        /// A cap generated where a section cut passes through a body.
        /// </summary>
        EGeneratedCutCap = 9,

        Circle = 10,
        Line = 11,
        Cylinder = 12,
        Sphere = 13,
        CoordinateCurve = 14,

        PmiAnnotation = 15,
        PmiDatumFeatureSymbol = 16,
        PmiDatumTarget = 17,
        PmiFeatureControlFrame = 18,

        /// <summary>
        /// The centre marks NX draws on arcs.
        /// </summary>
        NX_ARC_CENTERMARKS = 19
    }
}
