using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using System.Reflection;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// This interface allows different implementations of an Import/Export Command Args Builder
    /// to be injected into a component that needs it. This supports the installation of a different
    /// builder with different policies into some of the CoreIDE components when running within
    /// a different product IDE, such as the SiteServerIDE.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public interface IImportExportCommandArgsBuilderUser
    {
        /// <summary>
        /// Settable so a host can swap in a builder with its own policies after the component is
        /// created.
        /// </summary>
        IImportExportCommandArgsBuilder ImportExportCommandArgsBuilder { get; set; }
    }

    [Obfuscation(Exclude = true)]
    public interface IImportExportCommandArgsBuilder
    {
        /// <summary>
        /// The two flags choose which format families the new arguments may offer; passing false
        /// for both leaves no family allowed.
        /// </summary>
        IImportExportCmdArgs BuildNewCommandArgs(bool allow3DFormats, bool allowNon3DFormats);
        /// <summary>
        /// Changes the given arguments in place rather than returning a new object.
        /// </summary>
        void SetDefaultOptions(IImportExportCmdArgs argsToModify);
        /// <summary>
        /// Tells callers whether this builder serves import or export, so a component can check it
        /// got the matching one.
        /// </summary>
        FileDirection Direction { get; }
    }
}
