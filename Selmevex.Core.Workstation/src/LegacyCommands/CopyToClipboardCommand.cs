/*
 * Copy command: a Copier that adds the selected component occurrences to the clipboard with the
 * CopyInstances operation, published under the command name CopyToClipboard.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    // NOTE: This is a WPF-Specific Command.
    public class CopyToClipboardCommand : Copier
    {
        #region Constructor

        public CopyToClipboardCommand()
            : base("Copy", "Copy the selected entities to the clipboard.", ClipboardOperation.CopyInstances)
        {
        }

        #endregion

        #region Public Properties

        public override string CommandName
        {
            get { return "CopyToClipboard"; }
        }

        #endregion
    }
}
