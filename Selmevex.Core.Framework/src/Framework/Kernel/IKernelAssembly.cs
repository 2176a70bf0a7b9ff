using System.Collections;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// An assembly of the kernel session: named, holding placed instances of parts and assemblies.
    /// </summary>
    public interface IKernelAssembly : IKernelComponent
    {
        int AssemblyId { get; }

        List<IKernelInstance> GetInstances();

        /// <summary>Ids of every assembly below this one, each once.</summary>
        ArrayList GetAllAssemblyIds();

        /// <summary>Ids of every instance below this one, each once.</summary>
        ArrayList GetAllAssemblyInstanceIds();

        /// <summary>Ids of every part instanced below this one, each once.</summary>
        ArrayList GetAllPartIds();
    }
}
