using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class NegativeXAxisCommand : PlacementAxisChanger
	{
		public override string CommandName
		{
			get { return "NegativeXAxis"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NegativeXAxisCommand"/> class.
		/// </summary>
		public NegativeXAxisCommand()
			: base("X-", "", r => r.SetCameraToPlacementAxis(0, true))
		{
		}
	}
}
