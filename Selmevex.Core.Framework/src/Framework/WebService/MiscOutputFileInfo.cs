using System.Collections.Generic;

namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// A further output of a recipe (thumbnail, report...): the export whose file name matches
    /// <see cref="FilePath"/> writes there, with these format options.
    /// </summary>
    public class MiscOutputFileInfo
    {
        public string FilePath { get; set; }

        public List<FormatOption> FormatOptions { get; set; }
    }
}
