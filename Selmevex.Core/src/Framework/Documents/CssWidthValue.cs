/*
 * Holds a width that is an absolute number or, when IsPercentage is set, a percentage.
 */
namespace Selmevex.Core.Framework.Documents
{
	public class CssWidthValue
	{
		public double Value
		{ get; set; }

		public bool IsPercentage
		{ get; set; }
	}
}
