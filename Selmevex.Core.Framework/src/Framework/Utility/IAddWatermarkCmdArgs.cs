using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that stamps a watermark onto a document file.
    /// </summary>
    public interface IAddWatermarkCmdArgs : ICadCommandArgs
    {
    }
}
