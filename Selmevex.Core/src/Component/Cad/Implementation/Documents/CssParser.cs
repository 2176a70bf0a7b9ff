/*
 * Turns an inline CSS-like style string into a CssProperties object covering a small, fixed set of
 * table and text properties. Parse splits the string into name:value declarations and hands each
 * value to a typed helper. Every helper either returns a value or throws CssParserException, which
 * stops parsing. ParseBorder is the only caller that catches that exception; it uses it to try
 * each space-separated token as width, line style and color in turn. Numbers are unitless and read
 * with the invariant culture.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class CssParser : ICssParser
    {
        /// <summary>
        /// The switch in Parse matches these names exactly and case-sensitively, so 'Padding' or
        /// 'PADDING' is rejected as unsupported.
        /// </summary>
        private const string BorderSpacing = "border-spacing";
        private const string Padding = "padding";
        private const string PaddingLeft = "padding-left";
        private const string PaddingRight = "padding-right";
        private const string PaddingTop = "padding-top";
        private const string PaddingBottom = "padding-bottom";
        private const string Width = "width";
        private const string Height = "height";
        private const string Color = "color";
        private const string BackgroundColor = "background-color";
        private const string TextAlign = "text-align";
        private const string VerticalAlign = "vertical-align";
        private const string FontWeight = "font-weight";
        private const string FontSize = "font-size";
        private const string FontStyle = "font-style";
        private const string ColumnSpan = "column-span";
        private const string Border = "border";
        /// <summary>
        /// Stored apart from the four side borders; the plain border shorthand does not set it.
        /// </summary>
        private const string TableBorder = "table-border";
        private const string BorderTop = "border-top";
        private const string BorderRight = "border-right";
        private const string BorderBottom = "border-bottom";
        private const string BorderLeft = "border-left";

        /// <summary>
        /// A null style throws ArgumentNullException; an empty string returns a new CssProperties
        /// that no declaration has touched.
        /// </summary>
        public CssProperties Parse(string style)
        {
            if (style == null)
            {
                throw new ArgumentNullException("style", "style is required");
            }

            // CSS style must be in the form <propertyname>:<propertyvalue1> <propertyvalue2> ... ;<propertyname>:<propertyvalue1> <propertyvalue2> ...
            // The namespaces and class attribute are not supported. Only the style must be provided.

            string[] elements = style.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Declarations are applied in order, so a later one overwrites an earlier one on the
            // same property: 'padding: 1; padding-left: 3' ends with left at 3 and the other sides
            // at 1.
            CssProperties properties = new CssProperties();

            foreach (string element in elements)
            {
                // The split removes only empty entries, so a whitespace-only piece, such as the
                // one after the last semicolon in 'color: red; ', has no colon and throws.
                // Splitting at the first colon keeps any later colons inside the value.
                int indexOfColon = element.IndexOf(':');
                if (indexOfColon == -1)
                {
                    throw new CssParserException("Bad style property: '" + element + "'.");
                }

                string name = element.Substring(0, indexOfColon).Trim();
                string value = element.Substring(indexOfColon + 1).Trim();

                switch (name)
                {
                    case BorderSpacing:
                        properties.BorderSpacing = ParseNumber(value); 
                        break;
                    case Padding:
                        ParsePadding(value, properties);
                        break;
                    case PaddingLeft:
                        properties.PaddingLeft = ParseNumber(value);
                        break;
                    case PaddingTop:
                        properties.PaddingTop = ParseNumber(value);
                        break;
                    case PaddingRight:
                        properties.PaddingRight = ParseNumber(value);
                        break;
                    case PaddingBottom:
                        properties.PaddingBottom = ParseNumber(value);
                        break;
                    case Width:
                        properties.Width = ParseWidth(value);
                        break;
                    case Height:
                        properties.Height = ParseNumber(value);
                        break;
                    case Color:
                        properties.Color = ParseColor(value);
                        break;
                    case BackgroundColor:
                        properties.BackgroundColor = ParseColor(value);
                        break;
                    case TextAlign:
                        properties.TextAlign = ParseHorizontalAlign(value);
                        break;
                    case VerticalAlign:
                        properties.VerticalAlign = ParseVerticalAlign(value);
                        break;
                    case FontWeight:
                        properties.FontWeight = ParseFontWeight(value);
                        break;
                    case FontSize:
                        properties.FontSize = ParseNumber(value);
                        break;
                    case FontStyle:
                        properties.FontStyle = ParseFontStyle(value);
                        break;
                    case ColumnSpan:
                        properties.ColumnSpan = ParseColumnSpan(value);
                        break;
                    case TableBorder:
                        properties.TableBorder = ParseBorder(value);
                        break;
                    case Border:
                        // One CssBorder instance is shared by all four sides, so changing a
                        // property on one side's object also changes the others.
                        CssBorder tdBorder = ParseBorder(value);
                        properties.BorderLeft = tdBorder;
                        properties.BorderTop = tdBorder;
                        properties.BorderRight = tdBorder;
                        properties.BorderBottom = tdBorder;
                        break;
                    case BorderLeft:
                        properties.BorderLeft = ParseBorder(value);
                        break;
                    case BorderTop:
                        properties.BorderTop = ParseBorder(value);
                        break;
                    case BorderRight:
                        properties.BorderRight = ParseBorder(value);
                        break;
                    case BorderBottom:
                        properties.BorderBottom = ParseBorder(value);
                        break;
                    default:
                        throw new CssParserException("Unsupported style property '" + name + "'.");
                }
            }

            return properties;
        }

        /// <summary>
        /// Tokens must come in the order width, line style, color, and each is optional: a parser
        /// that fails leaves the index in place for the next one. '1 solid red' fills all three;
        /// 'solid red' skips the width; 'red solid' stops after the color with one token left over
        /// and throws. Only spaces separate tokens.
        /// </summary>
        private CssBorder ParseBorder(string value)
        {
            string[] elements = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            CssBorder result = new CssBorder();
            int index = 0;

            if (index < elements.Length)
            {
                try
                {
                    result.Width = ParseNumber(elements[index]);
                    ++index;
                }
                catch (CssParserException)
                {
                }
            }
            if (index < elements.Length)
            {
                try
                {
                    result.LineStyle = ParseBorderLineStyle(elements[index]);
                    ++index;
                }
                catch (CssParserException)
                {
                }
            }
            if (index < elements.Length)
            {
                try
                {
                    result.Color = ParseColor(elements[index]);
                    ++index;
                }
                catch (CssParserException)
                {
                }
            }

            // Leftover tokens or an empty value both make the whole border invalid.
            if (index != elements.Length || elements.Length == 0)
            {
                throw new CssParserException("Invalid border style:  " + value);
            }

            return result;
        }

        /// <summary>
        /// Matches exact lowercase keywords only; the exception on any other token lets ParseBorder
        /// move on to try that token as a color.
        /// </summary>
        private CssBorderLineStyle ParseBorderLineStyle(string value)
        {
            switch (value)
            {
                case "none":
                    return CssBorderLineStyle.None;
                case "dashed":
                    return CssBorderLineStyle.Dashed;
                case "solid":
                    return CssBorderLineStyle.Solid;
                default:
                    throw new CssParserException("Invalid border line style: " + value);
            }
        }

        private CssColumnSpan ParseColumnSpan(string value)
        {
            switch (value)
            {
                case "all":
                    return CssColumnSpan.All;
                case "none":
                    return CssColumnSpan.None;
                default:
                    throw new CssParserException("Invalid column span value: " + value);
            }
        }

        /// <summary>
        /// Follows the shorthand order: one value sets all sides; two set vertical then horizontal;
        /// three set top, horizontal, bottom; four set top, right, bottom, left. Example: '1 2 3'
        /// gives top 1, left and right 2, bottom 3. A value such as '5px' fails because ParseNumber
        /// accepts no units.
        /// </summary>
        private void ParsePadding(string value, CssProperties properties)
        {
            string[] elements = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (elements.Length == 1)
            {
                // Only one padding component
                double padding = ParseNumber(elements[0]);
                properties.PaddingLeft = padding;
                properties.PaddingTop = padding;
                properties.PaddingRight = padding;
                properties.PaddingBottom = padding;
            }
            else if (elements.Length == 2)
            {
                // Vertical and horizontal paddings
                double verticalPadding = ParseNumber(elements[0]);
                double horizontalPadding = ParseNumber(elements[1]);
                properties.PaddingLeft = horizontalPadding;
                properties.PaddingTop = verticalPadding;
                properties.PaddingRight = horizontalPadding;
                properties.PaddingBottom = verticalPadding;
            }
            else if (elements.Length == 3)
            {
                // Top, horizontal and bottom paddings
                double topPadding = ParseNumber(elements[0]);
                double horizontalPadding = ParseNumber(elements[1]);
                double bottomPadding = ParseNumber(elements[2]);
                properties.PaddingLeft = horizontalPadding;
                properties.PaddingTop = topPadding;
                properties.PaddingRight = horizontalPadding;
                properties.PaddingBottom = bottomPadding;
            }
            else if (elements.Length == 4)
            {
                // top, right, bottom and left paddings
                double topPadding = ParseNumber(elements[0]);
                double rightPadding = ParseNumber(elements[1]);
                double bottomPadding = ParseNumber(elements[2]);
                double leftPadding = ParseNumber(elements[3]);
                properties.PaddingLeft = leftPadding;
                properties.PaddingTop = topPadding;
                properties.PaddingRight = rightPadding;
                properties.PaddingBottom = bottomPadding;
            }
            else
            {
                throw new CssParserException("There must be 1 to 4 padding component values.");
            }
        }

        private CssWidthValue ParseWidth(string value)
        {
            // '50%' becomes Value 50 with IsPercentage true; a bare '%' passes an empty string to
            // ParseNumber and throws. A value without a percent sign is taken as an absolute
            // width.
            if (value.EndsWith("%"))
            {
                double percent = ParseNumber(value.Substring(0, value.Length - 1));
                return new CssWidthValue { Value = percent, IsPercentage = true };
            }
            else
            {
                double number = ParseNumber(value);
                return new CssWidthValue { Value = number, IsPercentage = false };
            }
        }

        /// <summary>
        /// Accepts only the lowercase keywords bold and normal; numeric weights such as 700 throw.
        /// </summary>
        private static CssFontWeight ParseFontWeight(string value)
        {
            switch (value)
            {
                case "bold":
                    return CssFontWeight.Bold;
                case "normal":
                    return CssFontWeight.Normal;
                default:
                    throw new CssParserException("Invalid font weight value: " + value);
            }
        }
        

        private static CssFontStyle ParseFontStyle(string value)
        {
            switch (value)
            {
                case "italic":
                    return CssFontStyle.Italic;
                case "normal":
                    return CssFontStyle.Normal;
                default:
                    throw new CssParserException("Invalid font style value: " + value);
            }
        }

        private CssTextAlign ParseHorizontalAlign(string value)
        {
            switch (value)
            {
                case "left":
                    return CssTextAlign.Left;
                case "right":
                    return CssTextAlign.Right;
                case "center":
                    return CssTextAlign.Center;
                case "justify":
                    return CssTextAlign.Justify;
                default:
                    throw new CssParserException("Invalid horizontal alignment value: " + value);
            }
        }

        private CssVerticalAlign ParseVerticalAlign(string value)
        {
            switch (value)
            {
                case "top":
                    return CssVerticalAlign.Top;
                case "middle":
                    return CssVerticalAlign.Middle;
                case "bottom":
                    return CssVerticalAlign.Bottom;
                default:
                    throw new CssParserException("Invalid vertical alignment value: " + value);
            }
        }

        /// <summary>
        /// Color names are tried first against KnownColor, ignoring case, so 'Red' and 'red' both
        /// resolve.
        /// </summary>
        private Color ParseColor(string value)
        {
            KnownColor knownColor;
            if (Enum.TryParse(value, true, out knownColor))
            {
                return System.Drawing.Color.FromKnownColor(knownColor);
            }
            else
            {
                int number;
                // The hex digits follow '#', and the length checks below count the '#' too, so
                // only 3 or 6 digits are accepted.
                if (value.StartsWith("#") && int.TryParse(value.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture.NumberFormat, out number))
                {
                    if (value.Length == 4)
                    {
                        // Each 3-digit component d becomes (int)(d / 15 * 255), so F maps to 255
                        // and 0 to 0: '#f00' gives RGB 255, 0, 0.
                        float red = ((number >> 8) & 0xF) / (float)0xF;
                        float green = ((number >> 4) & 0xF) / (float)0xF;
                        float blue = (number & 0xF) / (float)0xF;
                        return System.Drawing.Color.FromArgb((int)(red * 0xFF), (int)(green * 0xFF), (int)(blue * 0xFF));
                    }
                    else if (value.Length == 7)
                    {
                        // Six digits fill the RGB bytes and the OR forces alpha to 0xFF, so
                        // '#336699' becomes ARGB 0xFF336699; unchecked permits the conversion that
                        // sets the int's sign bit.
                        return System.Drawing.Color.FromArgb(unchecked((int)(0xFF000000 | number)));
                    }
                }
                throw new CssParserException("Invalid color value:  " + value);
            }
        }

        /// <summary>
        /// The invariant culture makes '1.5' parse on any machine locale and '1,5' fail;
        /// NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
        /// whitespace, but no thousands separators.
        /// </summary>
        private double ParseNumber(string value)
        {
            double result;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                throw new CssParserException("Invalid number '" + value + "'.");
            }
            return result;
        }
    }
}
