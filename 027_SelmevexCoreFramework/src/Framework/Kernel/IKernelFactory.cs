using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// Creates kernel objects inside a kernel session.
    /// </summary>
    public interface IKernelFactory
    {
        IKernelPart CreateKernelPart(ICadKernel kernel, byte[] brepData, int dataSize, EParasolidFormatType formatType);
    }
}
