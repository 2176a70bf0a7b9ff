using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// Creates kernel objects inside a kernel session.
    /// </summary>
    public interface IKernelFactory
    {
        IKernelPart CreateKernelPart(ICadKernel kernel, byte[] brepData, int dataSize, EParasolidFormatType formatType);

        /// <summary>Wraps an existing part tag; fails when the tag is not a valid part.</summary>
        IKernelPart CreateKernelPart(ICadKernel kernel, IKernelId partId);

        IKernelAssembly CreateKernelAssembly(ICadKernel kernel, IKernelId assemblyId);

        IKernelInstance CreateKernelInstance(ICadKernel kernel, IKernelId instanceId);
    }
}
