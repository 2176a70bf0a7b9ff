using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Workstation.LegacyCommands
{
	public class NegativeYAxisCommand : PlacementAxisChanger
	{
		public override string CommandName
		{
			get { return "NegativeYAxis"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NegativeYAxisCommand"/> class.
		/// </summary>
		public NegativeYAxisCommand()
			: base("Y-", "", r => r.SetCameraToPlacementAxis(1, true))
		{
		}
	}
}
