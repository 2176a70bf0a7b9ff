using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class PositiveYAxisCommand : PlacementAxisChanger
	{
		public override string CommandName
		{
			get { return "PositiveYAxis"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PositiveYAxisCommand"/> class.
		/// </summary>
		public PositiveYAxisCommand()
			: base("Y+", "", r => r.SetCameraToPlacementAxis(1, false))
		{
		}
	}
}
