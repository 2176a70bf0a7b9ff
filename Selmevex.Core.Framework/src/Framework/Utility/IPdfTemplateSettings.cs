using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The template a PDF is published with, as query scripts see it through SETTINGS.
    /// </summary>
    public interface IPdfTemplateSettings
    {
        string TemplateFile { get; }

        string JavaScriptFile { get; }

        /// <summary>
        /// Files attached to the PDF; null when none are set.
        /// </summary>
        IEnumerable<string> AttachedFileNames { get; }

        /// <summary>
        /// Files embedded in the PDF; null when none are set.
        /// </summary>
        IEnumerable<string> EmbeddedFileNames { get; }
    }
}
