using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// The command that adds charms (arrows, callouts) to parts.
    /// </summary>
    public interface IAddCharmCmd : ICadFingerprintBasedCmd
    {
    }
}
