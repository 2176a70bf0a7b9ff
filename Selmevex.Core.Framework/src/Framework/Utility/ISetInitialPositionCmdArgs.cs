using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that sets the initial placement of an instance.
    /// </summary>
    public interface ISetInitialPositionCmdArgs : IFingerprintBasedArgs
    {
        /// <summary>
        /// Gets or sets the placement transform.
        /// </summary>
        Matrix4x4 Transform { get; set; }
    }
}
