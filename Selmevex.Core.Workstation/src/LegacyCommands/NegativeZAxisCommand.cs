using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class NegativeZAxisCommand : PlacementAxisChanger
	{
		public override string CommandName
		{
			get { return "NegativeZAxis"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NegativeZAxisCommand"/> class.
		/// </summary>
		public NegativeZAxisCommand()
			: base("Z-", "", r => r.SetCameraToPlacementAxis(2, true))
		{
		}
	}
}
