/*
 * Registers the plain paste, which passes false to Paster so copies restructure normally and cuts
 * restructure blind.
 */
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class PasteFromClipboardCommand : Paster
	{
		public override string CommandName
		{
			get { return "PasteFromClipboard"; }
		}

		public PasteFromClipboardCommand()
			: base("Paste", "Paste the entities from the clipboard.", false)
		{
		}
	}
}
