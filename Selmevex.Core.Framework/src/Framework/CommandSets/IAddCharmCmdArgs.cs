using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Arguments of a step that adds a charm to the part named by the fingerprint.
    /// </summary>
    public interface IAddCharmCmdArgs : IFingerprintBasedArgs
    {
    }
}
