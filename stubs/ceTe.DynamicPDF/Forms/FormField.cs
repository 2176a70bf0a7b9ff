// Stand-in for ceTe.DynamicPDF.Forms.FormField of the commercial PDF library: one field of a PDF
// form with its value as read by iTextSharp.LGPLv2.Core.
namespace ceTe.DynamicPDF.Forms
{
    /// <summary>
    /// A form field: its fully qualified name and its value as text (a check box or radio
    /// button gives its export value, e.g. "Yes" or "Off").
    /// </summary>
    public class FormField
    {
        internal FormField(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }
}
