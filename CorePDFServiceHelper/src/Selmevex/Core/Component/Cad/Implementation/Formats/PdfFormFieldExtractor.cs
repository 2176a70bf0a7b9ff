using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Utility;
using ceTe.DynamicPDF.Forms;
using ceTe.DynamicPDF.Merger;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Reads AcroForm field values from a PDF into a name-to-value map.
    /// </summary>
    public class PdfFormFieldExtractor
    {

        public Dictionary<string, string> Extract(string filename)
        {
            var doc = new MergeDocument(new PdfDocument(filename));
            var dict = new Dictionary<string, string>();
            foreach (FormField field in doc.Form.Fields)
            {
                // If several fields share a name, the last one wins, so the map never holds
                // duplicate keys.
                dict[field.Name] = EnsureNewlinesAreCorrect(field.Value);
            }
            return dict;
        }

        /// <summary>
        /// Turns every lone CR into CRLF and leaves an existing CRLF as it is, so "a\rb\r\nc\r"
        /// becomes "a\r\nb\r\nc\r\n". A lone LF is left unchanged.
        /// </summary>
        private static string EnsureNewlinesAreCorrect(string fieldValue)
        {
            // 13 is CR (\r) in ASCII table, and 10 is LF (\n), so CR LF = \r\n
            // The concern here is that the value may hold just \r and needs to also have the \n
            if (fieldValue == null)
                return null;
            // Builds the result by string concatenation, so the work grows with the square of the
            // value length.
            string result = "";
            for(int i = 0; i < fieldValue.Length; i++)
            {
                result += fieldValue[i].ToString();
                if(fieldValue[i] == (char)13)
                {
                    // Check that this isn't the last character in the string
                    if(i + 1 < fieldValue.Length)
                    {
                        // If it's not the last character, then check that the next character isn't just a \n already
                        if(fieldValue[i+1] != (char)10)
                        {
                            // If it's not, then add a \n to the string and move along
                            result += "\n";
                        }
                    }
                    else
                    {
                        // If it is the last character, that's fine because that indicates that the \r already came through, so just add in the \n
                        result += "\n";
                    }
                }
                // If the fieldValue[i] isn't \r, then do nothing and continue on to bottom of the for loop
            }
            return result;
        }

        /// <summary>
        /// Same rows as GetFields writes, returned as one string with CRLF line endings.
        /// </summary>
        public string ExtractToCsv(string filename)
        {
            var fields = Extract(filename);
            var csv = "Name,Value\r\n";
            foreach (var kvp in fields.OrderBy(p => p.Key))
            {
                csv += CsvLite.Escape(kvp.Key);
                csv += ",";
                csv += CsvLite.Escape(kvp.Value);
                csv += "\r\n";
            }
            return csv;
        }
    }
}
