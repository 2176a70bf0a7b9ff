using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// A component built from one Component element of the intermediate XML, kept with the owner
	/// name, type ("PART" or "ASSEMBLY") and toolkit id it was read under, so that later elements
	/// that name their owner find it again.
	/// </summary>
	public class CreatedComponent
	{
		public string ownerName;
		public string type;
		public int valbezaId;
		public ICadDagComponent component;

		public CreatedComponent(string ownerName, string type, int valbezaId, ICadDagComponent component)
		{
			this.ownerName = ownerName;
			this.type = type;
			this.valbezaId = valbezaId;
			this.component = component;
		}
	}
}
