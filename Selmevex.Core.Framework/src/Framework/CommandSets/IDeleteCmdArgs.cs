using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Arguments of a step that marks an entity as deleted or restores it.
    /// </summary>
    public interface IDeleteCmdArgs : IFingerprintBasedArgs
    {
        /// <summary>
        /// Gets or sets how the entity is deleted.
        /// </summary>
        EPartDeletionMode DeleteAction { get; set; }

        /// <summary>
        /// Gets the size limit of the delete-by-size modes of older recipes.
        /// </summary>
        double SizeThreshold { get; }
    }
}
