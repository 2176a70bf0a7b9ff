// Stand-in for the CAD system's database API: a colour given by layer, by palette index (ACI) or
// as red, green and blue.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// An immutable drawing colour. An indexed colour carries only its index (0 to 255, 256 meaning
    /// by layer); a true colour carries only its red, green and blue.
    /// </summary>
    public sealed class Color
    {
        private const short ByLayerIndex = 256;
        private readonly byte red;
        private readonly byte green;
        private readonly byte blue;
        private readonly short colorIndex;

        private Color(ColorMethod colorMethod, short colorIndex, byte red, byte green, byte blue)
        {
            ColorMethod = colorMethod;
            this.colorIndex = colorIndex;
            this.red = red;
            this.green = green;
            this.blue = blue;
        }

        public ColorMethod ColorMethod { get; }

        public bool IsByAci => ColorMethod == ColorMethod.ByAci;

        /// <summary>
        /// The palette index; 256 for a colour taken from the layer. A true colour has none.
        /// </summary>
        public short ColorIndex
        {
            get
            {
                if (ColorMethod == ColorMethod.ByColor)
                {
                    throw new Runtime.Exception("eNotApplicable");
                }
                return colorIndex;
            }
        }

        public byte Red => TrueColorChannel(red);

        public byte Green => TrueColorChannel(green);

        public byte Blue => TrueColorChannel(blue);

        internal static Color ByLayer { get; } = new Color(ColorMethod.ByLayer, ByLayerIndex, 0, 0, 0);

        /// <summary>
        /// An indexed colour (ByAci, 0 to 256) or the by-layer colour (ByLayer, any index).
        /// </summary>
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorMethod == ColorMethod.ByLayer)
            {
                return ByLayer;
            }
            if (colorMethod != ColorMethod.ByAci || colorIndex < 0 || colorIndex > ByLayerIndex)
            {
                throw new Runtime.Exception("eInvalidInput");
            }
            return new Color(ColorMethod.ByAci, colorIndex, 0, 0, 0);
        }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(ColorMethod.ByColor, 0, red, green, blue);
        }

        private byte TrueColorChannel(byte channel)
        {
            if (ColorMethod != ColorMethod.ByColor)
            {
                throw new Runtime.Exception("eNotApplicable");
            }
            return channel;
        }

        /// <summary>
        /// The drawing file's form: "ByLayer", "aci:N" or "rgb:R,G,B".
        /// </summary>
        internal string ToText()
        {
            switch (ColorMethod)
            {
                case ColorMethod.ByAci:
                    return "aci:" + colorIndex.ToString(CultureInfo.InvariantCulture);
                case ColorMethod.ByColor:
                    return string.Format(CultureInfo.InvariantCulture, "rgb:{0},{1},{2}", red, green, blue);
                default:
                    return "ByLayer";
            }
        }

        internal static Color FromText(string text)
        {
            if (string.IsNullOrEmpty(text) || text == "ByLayer")
            {
                return ByLayer;
            }
            if (text.StartsWith("aci:", StringComparison.Ordinal))
            {
                return FromColorIndex(ColorMethod.ByAci, short.Parse(text.Substring(4), CultureInfo.InvariantCulture));
            }
            if (text.StartsWith("rgb:", StringComparison.Ordinal))
            {
                string[] parts = text.Substring(4).Split(',');
                if (parts.Length == 3)
                {
                    return FromRgb(byte.Parse(parts[0], CultureInfo.InvariantCulture),
                        byte.Parse(parts[1], CultureInfo.InvariantCulture),
                        byte.Parse(parts[2], CultureInfo.InvariantCulture));
                }
            }
            throw new Runtime.Exception("eBadColor");
        }
    }
}
