/*
 * Holds a parsed width: the number, and whether it ended in a percent sign.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class CssWidthValue
    {
        public double Value { get; set; }

        public bool IsPercentage { get; set; }
    }

}
