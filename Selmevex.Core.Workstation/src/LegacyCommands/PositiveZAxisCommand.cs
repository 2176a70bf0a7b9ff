using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class PositiveZAxisCommand : PlacementAxisChanger
	{
		public override string CommandName
		{
			get { return "PositiveZAxis"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PositiveZAxisCommand"/> class.
		/// </summary>
		public PositiveZAxisCommand()
			: base("Z+", "", r => r.SetCameraToPlacementAxis(2, false))
		{
		}
	}
}
