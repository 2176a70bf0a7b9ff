using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that runs a plug-in.
    /// </summary>
    public interface IExecutePlugInCmdArgs : ICadCommandArgs
    {
        /// <summary>
        /// Gets or sets the name the plug-in is shown under.
        /// </summary>
        string PlugInDisplayName { get; set; }

        Guid PlugInId { get; set; }
    }
}
