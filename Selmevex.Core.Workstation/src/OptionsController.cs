/*
 * Shows a file format's import or export options in an options view and writes the user's edits
 * back into the command arguments. The direction chosen at construction decides which conversion
 * pair on the provider is used. The static ModifyCommandArgOptions does the write-back and can be
 * called without a controller.
 */
using System;
using Selmevex.Core.Component.UI.Implementation.CommonControls.PropertyGrid;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Workstation
{
    public class OptionsController
    {
        private readonly IImportExportOptionProvider _targetFormat;
        private readonly FileDirection _direction;
        private readonly IOptionsView viewManager;
        public OptionsController(IImportExportOptionProvider targetFormat, FileDirection direction) :
            this(new PropertyGridForm(), targetFormat, direction)
        {
        }

        public OptionsController(IOptionsView view, IImportExportOptionProvider targetFormat, FileDirection direction)
        {
            viewManager = view;
            _targetFormat = targetFormat;
            _direction = direction;
        }

        public ICoreApplicationSettings UpdateCommandArgs(IImportExportCmdArgs argsToUpdate, string title)
        {
            // Calls the provider twice: one result is bound to the view and edited, and the other
            // is returned as captured before the dialog, if the provider builds a new object each
            // call.
            ICoreApplicationSettings uiFriendlySettings, settingsToMementoize;

            switch (_direction)
            {
                case FileDirection.Import:
                    uiFriendlySettings = _targetFormat.GetApplicationSettingsFromImportOptions(argsToUpdate);
                    settingsToMementoize = _targetFormat.GetApplicationSettingsFromImportOptions(argsToUpdate);
                    break;
                case FileDirection.Export:
                    uiFriendlySettings = _targetFormat.GetApplicationSettingsFromExportOptions(argsToUpdate);
                    settingsToMementoize = _targetFormat.GetApplicationSettingsFromExportOptions(argsToUpdate);
                    break;
                default:
                    // Any direction other than Import or Export throws.
                    throw new ArgumentOutOfRangeException();
            }
            viewManager.Title = title;
            viewManager.DataSource = uiFriendlySettings;
            // OkToApplyChanges is read after GetUserInput. The arguments change only when it is
            // true, and the unedited settings are returned either way.
            viewManager.GetUserInput();

            if (OkToApplyChanges)
            {
                ModifyCommandArgOptions(argsToUpdate, uiFriendlySettings, _direction, _targetFormat);
            }

            return settingsToMementoize;
        }

        public bool OkToApplyChanges => viewManager.OkToApplyChanges;

        /// <summary>
        /// A direction that is neither Import nor Export leaves argsToUpdate unchanged.
        /// </summary>
        public static void ModifyCommandArgOptions(IArgsWithOptions argsToUpdate, ICoreApplicationSettings newSettings,
            FileDirection direction, IImportExportOptionProvider format)
        {
            if (direction == FileDirection.Import)
            {
                format.SetImportOptionsFromApplicationSettings(argsToUpdate, newSettings);
            }
            else if (direction == FileDirection.Export)
            {
                format.SetExportOptionsFromApplicationSettings(argsToUpdate, newSettings);
            }
        }
    }
}
