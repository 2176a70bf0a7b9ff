using System.Collections;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// The geometry kernel session that holds exact (brep) part data.
    /// </summary>
    public interface ICadKernel
    {
        IKernelFactory GetFactory();

        void KernelReStartup();

        /// <summary>Starts the session; with true an existing session is reused.</summary>
        void KernelStartup(bool startSession);

        /// <summary>Clears the part data; with true the session itself is shut down.</summary>
        void KernelShutdown(bool terminateSessionFlag = true);

        bool IsKernelStopped();

        /// <summary>Loads a file into the session and hands back its root assembly.</summary>
        IOutputArgs LoadFile(string fileName, EInteropFormats format, ImportOptions importOptions, out IKernelAssembly rootAssembly);

        /// <summary>Saves a root part or assembly and what it instances to a file.</summary>
        IOutputArgs SaveFile(string fileName, EInteropFormats format, IKernelComponent rootComponent, ExportOptions exportOptions);

        int CombineDisjointBodiesInSamePart(ArrayList partIds);

        ArrayList FilterUnwantedParts(ArrayList partIds, ImportOptions importOptions);

        void DeleteRootAssembly(IKernelAssembly rootAssembly);

        void DeleteEntity(int entityId);

        void Clear();

        void SessionTidy();
    }
}
