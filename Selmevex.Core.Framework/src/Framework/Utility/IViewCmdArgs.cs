using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that holds one user-defined named view.
    /// </summary>
    public interface IViewCmdArgs : IFingerprintBasedArgs
    {
        /// <summary>
        /// Gets or sets the named view.
        /// </summary>
        INamedView View { get; set; }
    }
}
