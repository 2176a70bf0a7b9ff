/*
 * Refresh command on the shared import refresher base, supplying its own name, labels and the
 * export-object type as downstream command type.
 */
using Selmevex.Core.Framework.Utility;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class RefreshAllCommand : ImportRefresher
    {
        public override string CommandName
        {
            get { return "RefreshAll"; }
        }
        protected override ECadCommandType DownStreamCommandType
        {
            get { return ECadCommandType.E_CCMD_EXPORT_OBJECT; }
        }
        public RefreshAllCommand()
            : base("Refresh All", "Reread import files and rewrite export files")
        {
        }
    }
}
