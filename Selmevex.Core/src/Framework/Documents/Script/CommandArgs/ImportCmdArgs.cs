/*
 * Supplies the import side of import and export arguments. Preferences come from a format's import
 * settings, and script format ids from the JPEG and TIFF export formats are read back as the image
 * import format.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Interfaces;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    public class ImportCmdArgs : ImportExportArgs
    {
        public ImportCmdArgs(string commandName)
            : base(commandName)
        {
        }

        protected override ICoreApplicationSettings GetCorrectPreferencesForThisAction(IFormat format)
        {
            return format.ImportPreferences;
        }

        protected override FormatId UpgradeFormatId(FormatId formatId)
        {
            // Applied while reading scripts: a JPEG or TIFF export id becomes
            // ImageImportFileFormat, and any other id passes through unchanged.
            return formatId == FormatIds.JpegExportFileFormat || formatId == FormatIds.TiffExportFileFormat
                       ? FormatIds.ImageImportFileFormat
                       : formatId;
        }
    }
}
