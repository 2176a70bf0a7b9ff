/*
 * Refresh command on the shared import refresher base, supplying its own name, labels and the OCD
 * export type as downstream command type.
 */
using Selmevex.Core.Framework.Utility;



namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class RefreshImportCommand : ImportRefresher
    {
        public override string CommandName
        {
            get { return "RefreshImport"; }
        }
        protected override ECadCommandType DownStreamCommandType
        {
            get { return ECadCommandType.E_CCMD_OCD_EXPORT; }
        }
        public RefreshImportCommand()
            : base("Refresh Import", "Reread import files and refresh the project")
        {
        }
    }
}
