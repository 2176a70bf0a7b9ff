namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// How, or for what use, a mesh was generated.
    /// </summary>
    public enum EMeshGeneration
    {
        ALWAYS_GENERATE_MESH,
        AllMinusTransparent,
        B_Rep,
        CAM,
        CreateOrUpdate,
        E_USER_DEFINED,
        Fine,
        FormatSpecificProcessedMesh,
        Renderable,
        kClippedAndStitchedFacets
    }
}
