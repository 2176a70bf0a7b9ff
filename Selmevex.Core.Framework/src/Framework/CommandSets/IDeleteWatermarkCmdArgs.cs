using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Arguments of a step that removes the watermark from a document file.
    /// </summary>
    public interface IDeleteWatermarkCmdArgs : ICadCommandArgs
    {
        /// <summary>
        /// Gets or sets the document file to change.
        /// </summary>
        string DocumentFilename { get; set; }
    }
}
