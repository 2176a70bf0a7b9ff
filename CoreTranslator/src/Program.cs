using System;
using System.Collections.Generic;
using System.Globalization;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.CoreTranslator
{
    /// <summary>
    /// The out-of-process translator that a format hands its work to after its own checks
    /// (CadFileFormat.ReadInteropFile / WriteInteropFile):
    /// <c>CoreTranslator -read|-write JT -formatId ID -in F -out F [-actionId N -highestId N]</c>.
    /// A read translates the file into the hand-over .cgx, a write translates the hand-over .cgx
    /// into the file, each through the format's own same-process code. Exit code 0 on success,
    /// else 1 with the message on standard error.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            IOutputArgs result;
            try
            {
                result = Translate(ParseArguments(args));
            }
            catch (Exception e)
            {
                result = CoreOutputArgs.Fail(e.Message);
            }

            if (!result.Success)
            {
                Console.Error.WriteLine(result.ErrorMessage);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Splits "-name value" pairs; names are case-insensitive.
        /// </summary>
        private static Dictionary<string, string> ParseArguments(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }
            return options;
        }

        private static IOutputArgs Translate(Dictionary<string, string> options)
        {
            var format = CoreToolkitFactory.Instance.GetFormat(new FormatId(options["formatId"])) as IJtFileFormat;
            var cgxFormat = CoreToolkitFactory.Instance.GetFormat(EFactoryTypes.CgxFileFormat) as ICgxFileFormat;
            if (format == null || cgxFormat == null)
            {
                return CoreOutputArgs.Fail(string.Format(CultureInfo.CurrentCulture,
                    "No translation for format '{0}' is installed in '{1}'.", options["formatId"], CoreFileUtility.GetRootPath()));
            }

            if (options.ContainsKey("read"))
            {
                // As the format's own in-process read: a fresh document continuing the caller's ids,
                // with the report of the import action created up front.
                int actionId = int.Parse(options["actionId"], CultureInfo.InvariantCulture);
                var document = new CadDocument();
                document.SetHighestAllocatedId(int.Parse(options["highestId"], CultureInfo.InvariantCulture));
                document.GetOrCreateImportExportReport(actionId);
                IOutputArgs read = format.ReadDocumentSameProcess(options["in"], format.GetJtImportOptions(), document, actionId);
                if (read.Success && !cgxFormat.SaveDocument(document, new CoreFileConnector(options["out"], null), new ProgressTracker()))
                {
                    return CoreOutputArgs.Fail("The translated document could not be handed back: " + options["out"]);
                }
                return read;
            }

            var source = cgxFormat.RetrieveDocument(new CoreFileConnector(options["in"], null), out string error) as ICadDocument;
            return source == null
                ? CoreOutputArgs.Fail(error)
                : format.WriteDocumentSameProcess(options["out"], source, source, format.GetJtExportOptions(), new ProgressTracker());
        }
    }
}
