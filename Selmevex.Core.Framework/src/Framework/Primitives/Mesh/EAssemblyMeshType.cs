namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// Which kinds of part meshes an assembly holds: display (Rend) meshes, CAM meshes, both, or none yet.
    /// </summary>
    public enum EAssemblyMeshType
    {
        CAM,
        ContainsBoth,
        Rend,
        Unknown
    }
}
