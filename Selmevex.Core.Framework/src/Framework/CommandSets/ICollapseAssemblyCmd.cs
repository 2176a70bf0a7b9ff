using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// The command that collapses assemblies into single parts.
    /// </summary>
    public interface ICollapseAssemblyCmd : IRestructureProductCmd
    {
        /// <summary>
        /// Creates the arguments that collapse the given assembly.
        /// </summary>
        IRestructureProductCmdArgs CreateCollapseAssemblyArgs(ICadAssembly assembly);
    }
}
