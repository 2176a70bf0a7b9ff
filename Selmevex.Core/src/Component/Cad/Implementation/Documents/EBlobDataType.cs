namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Defines types of Blobs that are available in Cad Entities
    /// </summary>
    public enum EBlobDataType
    {
        /// <summary>
        /// EUndefined marks a blob that is neither a brep nor a mesh.
        /// </summary>
        EBrep,
        EMesh,
        EUndefined
    }
}
