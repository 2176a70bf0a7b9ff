using System;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Arguments of a step that adds or changes name/value properties of a document file.
    /// </summary>
    public interface IAddOrUpdateDocumentPropertiesCmdArgs : ICadCommandArgs
    {
        /// <summary>
        /// Gets or sets the document file to change.
        /// </summary>
        string DocumentFilename { get; set; }

        /// <summary>
        /// Gets the properties to write, by name.
        /// </summary>
        ReadOnlyDictionary<string, string> Properties { get; }
    }
}
