using System.Collections.Generic;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// A part body held in the geometry kernel.
    /// </summary>
    public interface IKernelPart : IKernelComponent
    {
        int BrepId { get; }

        bool IsValid();

        bool IsWire();

        IOutputArgs Tessellate(MeshControls meshSettings, ref PartMesh mesh, out uint timeStamp, out bool isDoubleSided);

        /// <summary>
        /// Trims the body by the clipping planes, then tessellates what is left into the mesh.
        /// </summary>
        IOutputArgs TessellateAfterIntersectingWithClippingPlanes(MeshControls meshSettings, IList<Plane3d> clippingPlanes, ref IPartMesh mesh, out uint timeStamp, out bool isDoubleSided);

        /// <summary>The wire edges as polylines.</summary>
        IPrimitives TessellateAsPolyline();

        void Delete();

        void ApplyTransform(Matrix4x4 transform);

        void SetColor(float r, float g, float b);

        /// <summary>Colours the faces with the persistent ids.</summary>
        bool ColorFaces(List<int> facePids, Color4f color);

        List<IKernelFace> GetKernelFaces();

        List<IKernelEdge> GetKernelEdges();

        List<int> GetFacePids();

        List<int> GetEdgePids();

        /// <summary>The face with the persistent id, or null.</summary>
        IKernelFace FindFaceByPersistentId(int persistentId);

        int GetIdAttribute(int pid, string attribute);

        int GetIdAttributeFromPsTag(int psTag, string attribute);

        string GetSelmevexIdAttribute(int psTag);

        BBox GetBoundIngBox();

        bool GetPointOn(Vector3d point);

        /// <summary>The part as a transmit stream.</summary>
        byte[] GetBrepData(out int dataSize);

        IOutputArgs WriteToFile(string fileName);
    }
}
