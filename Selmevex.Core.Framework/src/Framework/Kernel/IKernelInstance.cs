using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// A placed reference from an assembly to a part or an assembly.
    /// </summary>
    public interface IKernelInstance
    {
        int InstanceId { get; }

        string GetName();

        void SetName(string name);

        /// <summary>The referenced assembly, or null when the instance references a part.</summary>
        IKernelAssembly GetInstancedAssembly();

        /// <summary>The referenced part, or null when the instance references an assembly.</summary>
        IKernelPart GetInstancedPart();

        int GetInstancedEntityId();

        Matrix4x4 GetPlacement();

        void SetPlacement(Matrix4x4 placement);
    }
}
