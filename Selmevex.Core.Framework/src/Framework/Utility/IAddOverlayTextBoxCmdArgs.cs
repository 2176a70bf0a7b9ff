using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that adds an overlay text box.
    /// </summary>
    public interface IAddOverlayTextBoxCmdArgs : IFingerprintBasedArgs
    {
        /// <summary>
        /// Gets or sets the text box to add.
        /// </summary>
        IOverlayTextBox OverlayTextBox { get; set; }
    }
}
