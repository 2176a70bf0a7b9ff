using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class PositiveXAxisCommand : PlacementAxisChanger
	{
		public override string CommandName
		{
			get { return "PositiveXAxis"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PositiveXAxisCommand"/> class.
		/// </summary>
		public PositiveXAxisCommand()
			: base("X+", "", r => r.SetCameraToPlacementAxis(0, false))
		{
		}
	}
}
