/*
 * Identifies the collapse-assembly command and creates its arguments through the inherited helper,
 * with all other behaviour coming from RestructureProductCmd.
 */
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
	public class CollapseAssemblyCmd : RestructureProductCmd, ICollapseAssemblyCmd
	{
		public override string CommandName
		{
			get { return "CollapseAssemblyCmd"; }
		}

		public override ICommandArgs CreateCommandArgs()
		{
			return CreateCollapseAssemblyCommandArgs();
		}
	}
}
