/*
 * Cut command: a Copier that passes the selected component occurrences to the clipboard with the
 * CutInstances operation, published as CutToClipboard.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    // NOTE: This is a WPF-Specific Command.
    public class CutToClipboardCommand : Copier
    {
        #region Constructor

        public CutToClipboardCommand()
            : base("Cut", "Cut the selected entities.", ClipboardOperation.CutInstances)
        {
        }

        #endregion

        #region Public Properties

        public override string CommandName
        {
            get { return "CutToClipboard"; }
        }

        #endregion
    }
}
