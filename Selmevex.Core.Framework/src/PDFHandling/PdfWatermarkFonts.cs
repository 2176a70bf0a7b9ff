using System;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PDFHandling
{
    /// <summary>
    /// The font of a text watermark by its name: the PDF standard fonts by their own or their
    /// usual system names (Arial, Times New Roman, Courier New, with Bold/Italic), otherwise a font
    /// of that name installed on the system, embedded; Helvetica when neither is found.
    /// </summary>
    internal static class PdfWatermarkFonts
    {
        private static readonly object Sync = new object();

        private static bool systemFontsRegistered;

        public static BaseFont Resolve(string fontName)
        {
            string name = (fontName ?? string.Empty).Trim();
            string standard = StandardFont(name);
            if (standard != null)
            {
                return BaseFont.CreateFont(standard, BaseFont.WINANSI, BaseFont.NOT_EMBEDDED);
            }

            lock (Sync)
            {
                if (!systemFontsRegistered)
                {
                    FontFactory.RegisterDirectories();
                    systemFontsRegistered = true;
                }
            }
            if (FontFactory.IsRegistered(name))
            {
                BaseFont font = FontFactory.GetFont(name, BaseFont.IDENTITY_H, BaseFont.EMBEDDED).BaseFont;
                if (font != null)
                {
                    return font;
                }
            }
            return BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, BaseFont.NOT_EMBEDDED);
        }

        /// <summary>
        /// The standard font a name stands for; null for other names. An empty name is Helvetica.
        /// </summary>
        internal static string StandardFont(string name)
        {
            string lower = name.ToLowerInvariant();
            bool bold = lower.Contains("bold");
            bool italic = lower.Contains("italic") || lower.Contains("oblique");
            string family = lower.Replace("-", " ").Replace(",", " ");
            if (lower.Length == 0 || family.StartsWith("helvetica") || family.StartsWith("arial"))
            {
                return bold ? (italic ? BaseFont.HELVETICA_BOLDOBLIQUE : BaseFont.HELVETICA_BOLD)
                            : (italic ? BaseFont.HELVETICA_OBLIQUE : BaseFont.HELVETICA);
            }
            if (family.StartsWith("times"))
            {
                return bold ? (italic ? BaseFont.TIMES_BOLDITALIC : BaseFont.TIMES_BOLD)
                            : (italic ? BaseFont.TIMES_ITALIC : BaseFont.TIMES_ROMAN);
            }
            if (family.StartsWith("courier"))
            {
                return bold ? (italic ? BaseFont.COURIER_BOLDOBLIQUE : BaseFont.COURIER_BOLD)
                            : (italic ? BaseFont.COURIER_OBLIQUE : BaseFont.COURIER);
            }
            if (family.StartsWith("symbol"))
            {
                return BaseFont.SYMBOL;
            }
            if (family.StartsWith("zapfdingbats"))
            {
                return BaseFont.ZAPFDINGBATS;
            }
            return null;
        }
    }
}
