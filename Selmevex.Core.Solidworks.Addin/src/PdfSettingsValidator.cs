/*
 * Checks PDF export paths before use: each method returns true with an empty error, or false with
 * a message in the out parameter. Checks run in order and the first failing one sets the message.
 */
using System;
using System.IO;

namespace Selmevex.Core.Solidworks.Addin
{
    public class PdfSettingsValidator
    {
        public bool ValidateOutputFile(string outputFile, out string error)
        {
            if (outputFile == null) { error = "The output file cannot be null."; return false; }
            if (!outputFile.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase)) { error = "The output file must end in '.pdf'."; return false; }
            // Runs after the suffix check, so a path that is only ".pdf" in any case is rejected
            // as having no file name.
            if (String.Compare(outputFile, ".pdf", StringComparison.InvariantCultureIgnoreCase) == 0) { error = "The output file must be specified."; return false; }
            // A bare name such as "out.pdf" yields an empty directory, which Directory.Exists
            // reports as missing, so a folder is required.
            if (!Directory.Exists(System.IO.Path.GetDirectoryName(outputFile))) { error = "The specified output folder does not exist."; return false; }
            error = "";
            return true;
        }

        public bool ValidateTemplateFile(string templateFile, out string error)
        {
            if (templateFile == null) {error = "The template file cannot be null."; return false;}
            // An empty string means no template and passes, unlike null, which fails above.
            if (templateFile == "") { error = ""; return true; }
            if (!templateFile.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase)) { error = "The template, if specified, must be a file ending in '.pdf'."; return false; }
            if (!File.Exists(templateFile)) { error = "The specified template file does not exist."; return false; }
            error = "";
            return true;
        }
    }
}
