using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that reads the properties of a document file into an output file.
    /// </summary>
    public interface IGetDocumentPropertiesCmdArgs : ICadCommandArgs
    {
        /// <summary>
        /// Gets or sets the document file to read.
        /// </summary>
        string DocumentFilename { get; set; }

        /// <summary>
        /// Gets or sets the file the properties are written to.
        /// </summary>
        string OutputFilename { get; set; }
    }
}
