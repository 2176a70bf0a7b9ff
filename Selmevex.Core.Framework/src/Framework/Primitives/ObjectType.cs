namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// What a set of primitives stands for, which decides how its vertices are read.
    /// </summary>
    public enum ObjectType
    {
        Body,
        CoordinateSystems,
        Curve,
        Lines,
        Points,
        Primitive,
        Rectangles,
        ReferenceGeometry
    }
}
