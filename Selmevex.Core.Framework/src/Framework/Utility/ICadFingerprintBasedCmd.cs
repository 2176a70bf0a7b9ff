using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A recipe command whose arguments each target one entity by fingerprint.
    /// </summary>
    public interface ICadFingerprintBasedCmd : ICadCommand
    {
        /// <summary>
        /// Gets the arguments of this command that target the given entity.
        /// </summary>
        IEnumerable<IFingerprintBasedArgs> GetCommandArgsForEntity(ICadEntity entityToMatch, ICadProduct cadProduct);
    }
}
