using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// Turns the options of an import or export step into the settings object an options editor
    /// shows, and the edited settings back into options. Every file format is one. Built into
    /// Selmevex.Core, since <see cref="ICadFileFormat"/> extends it.
    /// </summary>
    public interface IImportExportOptionProvider
    {
        /// <summary>
        /// Fresh import settings holding the options of the step, e.g. for a settings editor.
        /// </summary>
        ICoreApplicationSettings GetApplicationSettingsFromImportOptions(IArgsWithOptions args);

        /// <summary>
        /// Fresh export settings holding the options of the step, e.g. for a settings editor.
        /// </summary>
        ICoreApplicationSettings GetApplicationSettingsFromExportOptions(IArgsWithOptions args);

        /// <summary>
        /// Stores the keyed import settings as options of the step.
        /// </summary>
        void SetImportOptionsFromApplicationSettings(IArgsWithOptions args, ICoreApplicationSettings settings);

        /// <summary>
        /// Stores the keyed export settings as options of the step.
        /// </summary>
        void SetExportOptionsFromApplicationSettings(IArgsWithOptions args, ICoreApplicationSettings settings);
    }
}
