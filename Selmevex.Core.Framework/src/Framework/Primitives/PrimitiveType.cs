namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// The kind of primitive a primitive group draws, and so how its index lists are read.
    /// </summary>
    public enum PrimitiveType
    {
        IndividualTriangles,
        LINE,
        LINE_STRIP,
        LineSegment,
        LineStrip,
        Lines,
        MultipleLineStrip,
        Points,
        Polygon,
        Polyline,
        Quads,
        SEGMENT,
        TRIANGLES,
        Triangle,
        TriangleFan,
        TriangleStrip
    }
}
