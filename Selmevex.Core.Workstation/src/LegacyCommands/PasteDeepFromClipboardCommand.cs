/*
 * Registers the deep paste, which passes true to Paster so copied occurrences restructure with
 * copy and cut occurrences move.
 */
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class PasteDeepFromClipboardCommand : Paster
	{
		public override string CommandName
		{
			get { return "PasteDeepFromClipboard"; }
		}

		public PasteDeepFromClipboardCommand()
			: base("Paste Deep", "Paste the entities from the clipboard after creating new components for them.", true)
		{
		}
	}
}
