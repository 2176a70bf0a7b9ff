using System;

namespace Selmevex.Core.Component.Caching.Interfaces.Documents
{
    /// <summary>
    /// The cache document of one part: its B-rep bytes and meshes, each under the key of the
    /// process that made it. Every change reports whether it succeeded.
    /// </summary>
    public interface ICachePartDocument
    {
        bool SetBRepData(string processKey, byte[] brepData);

        /// <summary>
        /// The stored bytes, or null when nothing is stored under the key.
        /// </summary>
        byte[] GetBrepData(string processKey);

        bool DeleteBRepData(string processKey);

        /// <summary>
        /// Stores the mesh of the given owner (the sharable mesh data it belongs to).
        /// </summary>
        bool SetMeshData(string processKey, object owner, object meshData);

        /// <summary>
        /// The stored mesh, or null when nothing is stored under the key.
        /// </summary>
        object GetMeshData(string processKey);

        bool DeleteMeshData(string processKey);
    }
}
