using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	/// <summary>
	/// An explode line (a datum curve drawn by an explode state) with the name of the explode
	/// state it belongs to, so that it is shown only in the views that use that state.
	/// </summary>
	public class ExplodeLineInfo
	{
		public ICadSupplementalGeometry suppGeom;
		public string explodeStateName;

		public ExplodeLineInfo(ICadSupplementalGeometry suppGeom, string explodeStateName)
		{
			this.suppGeom = suppGeom;
			this.explodeStateName = explodeStateName;
		}
	}
}
