using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Option keys of import and export steps that callers treat apart from the other preferences.
    /// </summary>
    public static class SpecialImportExportOptionKeys
    {
        /// <summary>
        /// The PDF export's embedded attachments (short key PDFEMBED): attachment names rather
        /// than full file names, with <see cref="ReservedWords.Pdf3DAndTemplateContentFile"/>
        /// standing for the 3D and template content.
        /// </summary>
        public static readonly PreferenceKeyAttribute PdfEmbeddedFilesKey = new PreferenceKeyAttribute("PDFEMBED", "Selmevex.Core.CadAdapter.Export.Pdf.EmbeddedFiles");
    }
}
