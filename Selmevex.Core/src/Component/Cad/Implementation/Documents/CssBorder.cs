/*
 * Holds one parsed border; each part stays null when the border value left it out.
 */
using System.Drawing;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class CssBorder
    {
        public Color? Color { get; set; }

        public double? Width { get; set; }

        public CssBorderLineStyle? LineStyle { get; set; }
    }
}
