namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// The geometry kernel session that holds exact (brep) part data.
    /// </summary>
    public interface ICadKernel
    {
        IKernelFactory GetFactory();

        void KernelReStartup();
    }
}
