using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// A part body held in the geometry kernel.
    /// </summary>
    public interface IKernelPart
    {
        IOutputArgs Tessellate(MeshControls meshSettings, ref PartMesh mesh, out uint timeStamp, out bool isDoubleSided);

        void Delete();
    }
}
