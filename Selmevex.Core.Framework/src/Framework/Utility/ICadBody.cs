using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A named body of a part, with its faces and tessellated mesh.
    /// </summary>
    public interface ICadBody : ICadDisplayableChild
    {
        Color4f DominantColor { get; }

        IEnumerable<ICadFace> GetFaces();

        ICadFace FindFaceByPid(int facePid);

        PartMesh GetMesh();

        void SetMesh(PartMesh mesh);

        /// <summary>
        /// A member-wise copy that shares the mesh and faces with this body until given its own.
        /// </summary>
        ICadBody ShallowCopy();
    }
}
