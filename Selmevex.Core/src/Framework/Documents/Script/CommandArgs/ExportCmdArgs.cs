/*
 * Export arguments that record SaaS export details as named options through the inherited
 * SetOption, and choose a format's export preferences rather than its import ones.
 * setupComponentIdExport stores only the two ids, while setupSaaSExport also stores the stage path
 * and template data and sets the saasExport flag.
 */
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    public class ExportCmdArgs : ImportExportArgs
    {
        public ExportCmdArgs(string commandName) : base(commandName)
        {
        }

        public void setupComponentIdExport(string contentId, string componentId)
        {
            this.SetOption("saasContentId", contentId);
            this.SetOption("saasComponentId", componentId);
        }

        public void setupSaaSExport(string contentId, string componentId, string stagePath, string templateData)
        {
            this.SetOption("saasContentId", contentId);
            this.SetOption("saasComponentId", componentId);
            this.SetOption("saasStagePath", stagePath);
            // A null or empty templateData leaves the saasTemplateData option unset instead of
            // storing an empty value.
            if (!string.IsNullOrEmpty(templateData))
            {
                this.SetOption("saasTemplateData", templateData);
            }
            this.SetOption("saasExport", true);
        }

        protected override ICoreApplicationSettings GetCorrectPreferencesForThisAction(IFormat format)
        {
            return format.ExportPreferences;
        }
    }
}
