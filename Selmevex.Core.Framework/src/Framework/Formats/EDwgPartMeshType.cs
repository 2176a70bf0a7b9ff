namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// How a DWG export writes a part's mesh.
    /// </summary>
    public enum EDwgPartMeshType
    {
        /// <summary>
        /// One polyface mesh entity per part.
        /// </summary>
        PolyFaceMesh,

        /// <summary>
        /// One 3D face entity per triangle or flat quad.
        /// </summary>
        Faces3D
    }
}
