using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A fingerprint-based command that edits model entities and can report which entities its
    /// arguments cover.
    /// </summary>
    public interface ICadEditCmd : ICadFingerprintBasedCmd
    {
        /// <summary>
        /// Gets the coverage of this command's arguments over the given document.
        /// </summary>
        ICommandCoverage GetCoverage(ICadDocument inCadDocument);

        /// <summary>
        /// Gets whether any argument targets the root entity.
        /// </summary>
        bool DoesCommandContainRoot { get; }
    }
}
