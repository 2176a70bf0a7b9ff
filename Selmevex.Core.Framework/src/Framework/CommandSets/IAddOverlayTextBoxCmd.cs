using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// The command that adds overlay text boxes.
    /// </summary>
    public interface IAddOverlayTextBoxCmd : ICadFingerprintBasedCmd
    {
    }
}
