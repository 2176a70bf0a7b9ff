using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// A face of a kernel part, with its tag and its persistent id.
    /// </summary>
    public interface IKernelFace
    {
        int FaceId { get; }

        int FacePersistentId { get; }

        string GetName();

        bool HasColorAttribute();

        /// <summary>The point of the face with the largest X, or null when there is none.</summary>
        Vector3d GetExtremePoint();

        /// <summary>The face's entity id in the transmit file; -1 when unknown.</summary>
        int FaceXTEntityId { get; }
    }
}
