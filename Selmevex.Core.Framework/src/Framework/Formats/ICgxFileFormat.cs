using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The cached geometry format (.cgx), which stores a whole CAD document.
    /// </summary>
    public interface ICgxFileFormat : IFormat
    {
        /// <summary>
        /// Brings a document read from a file of an old version up to the current layout.
        /// </summary>
        void UpgradeReallyOldDocumentIfNeeded(Version documentVersion, ICadDocument cadDocument);
    }
}
