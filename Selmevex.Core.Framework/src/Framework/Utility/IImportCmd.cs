using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The command that imports files into the document.
    /// </summary>
    public interface IImportCmd : ICadCommand
    {
        IList<ICadPart> GetNewlyImportedParts();

        IList<ICadAssembly> GetNewlyImportedAssemblies();

        IList<ICadInstance> GetNewlyImportedInstances();
    }
}
