namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The export preferences of the PDF format, as far as the workstation reads them.
    /// </summary>
    public interface IPdfExportPreferences
    {
        /// <summary>
        /// The template the PDF is published with; null when none is set.
        /// </summary>
        IPdfTemplateSettings GetTemplateSettings();
    }
}
