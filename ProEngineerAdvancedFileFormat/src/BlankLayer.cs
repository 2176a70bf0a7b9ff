using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// A layer that is blanked (hidden) in a component; its items are hidden in that component and
	/// in the components below it.
	/// </summary>
	public class BlankLayer
	{
		public string layerName;
		public ICadDagComponent component;

		public BlankLayer(string layerName, ICadDagComponent component)
		{
			this.layerName = layerName;
			this.component = component;
		}
	}
}
