using System.Collections.Generic;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// One file named on the command line for import or export, with the format options given
    /// for it (name=value pairs).
    /// </summary>
    public class CommandlineImportExport
    {
        public CommandlineImportExport(string filename, IEnumerable<KeyValuePair<string, string>> options)
        {
            Filename = filename;
            Options = options;
        }

        public string Filename { get; private set; }

        public IEnumerable<KeyValuePair<string, string>> Options { get; private set; }
    }
}
