/*
 * Hide-mode visibility command: it supplies only the HIDE mode, its display texts and its script
 * name to the EntityVisibilityChanger base.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class HideInstanceCommand : EntityVisibilityChanger
	{
		#region Constructor

		public HideInstanceCommand() : base( EHideShowMode.HIDE , "Hide", "Hide the selected entities" )
		{
		}

		#endregion Constructor





		#region Core Command

		public override string CommandName => "HideInstance";
		#endregion Core Command

	}
}
