namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// How the faces of a part mesh are stored.
    /// </summary>
    public enum PartMeshType
    {
        TRI_STRIPS,
        TRIANGLES
    }
}
