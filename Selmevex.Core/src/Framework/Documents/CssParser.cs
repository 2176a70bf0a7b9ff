/*
 * Parses an inline style string of "name: value" declarations separated by semicolons into a
 * CssProperties object, covering a fixed set of table and text properties. Each recognised name is
 * sent to a small value parser that produces a number, color, enum, width or border. Every parser
 * throws CssParserException on input it does not accept, so one bad declaration fails the whole
 * Parse call. Later declarations overwrite earlier ones for the same property. Shorthand forms
 * such as padding and border set all four sides.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace Selmevex.Core.Framework.Documents
{
	public class CssParser : ICssParser
	{
		#region Constants

		/// <summary>
		/// Names are matched exactly after trimming, so "Padding" or "PADDING" is rejected as
		/// unsupported.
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
		private const string TableBorder = "table-border";
		private const string BorderTop = "border-top";
		private const string BorderRight = "border-right";
		private const string BorderBottom = "border-bottom";
		private const string BorderLeft = "border-left";
		private const string TablePosition = "table-position";

		#endregion

		public CssProperties Parse(string style)
		{
			if (style == null)
			{
				throw new ArgumentNullException("style", "style is required");
			}

			CssProperties results = new CssProperties();

			// RemoveEmptyEntries lets a trailing ";" pass, but a segment holding only spaces, such
			// as after "; ", is not empty, has no colon and is rejected.
			string[] properties = style.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var property in properties)
			{
				// Splitting at the first colon keeps any later colons inside the value.
				int colonIndex = property.IndexOf(':');
				if (colonIndex == -1)
				{
					throw new CssParserException("Bad style property: '" + property + "'.");
				}
				string name = property.Substring(0, colonIndex).Trim();
				string value = property.Substring(colonIndex + 1).Trim();

				switch (name)
				{
					case BorderSpacing:
						results.BorderSpacing = ParseNumber(value);
						break;
					case Padding:
						ParsePadding(value, results);
						break;
					case PaddingLeft:
						results.PaddingLeft = ParseNumber(value);
						break;
					case PaddingTop:
						results.PaddingTop = ParseNumber(value);
						break;
					case PaddingRight:
						results.PaddingRight = ParseNumber(value);
						break;
					case PaddingBottom:
						results.PaddingBottom = ParseNumber(value);
						break;
					case Width:
						results.Width = ParseWidth(value);
						break;
					case Height:
						results.Height = ParseNumber(value);
						break;
					case Color:
						results.Color = ParseColor(value);
						break;
					case BackgroundColor:
						results.BackgroundColor = ParseColor(value);
						break;
					case TextAlign:
						results.TextAlign = ParseHorizontalAlign(value);
						break;
					case VerticalAlign:
						results.VerticalAlign = ParseVerticalAlign(value);
						break;
					case FontWeight:
						results.FontWeight = ParseFontWeight(value);
						break;
					case FontSize:
						results.FontSize = ParseNumber(value);
						break;
					case FontStyle:
						results.FontStyle = ParseFontStyle(value);
						break;
					case ColumnSpan:
						results.ColumnSpan = ParseColumnSpan(value);
						break;
					case TableBorder:
						results.TableBorder = this.ParseBorder(value);
						break;
					// One CssBorder instance is shared by all four sides, so changing its members
					// through one side changes every side.
					case Border:
						CssBorder border = this.ParseBorder(value);
						results.BorderLeft = border;
						results.BorderTop = border;
						results.BorderRight = border;
						results.BorderBottom = border;
						break;
					case BorderLeft:
						results.BorderLeft = this.ParseBorder(value);
						break;
					case BorderTop:
						results.BorderTop = this.ParseBorder(value);
						break;
					case BorderRight:
						results.BorderRight = this.ParseBorder(value);
						break;
					case BorderBottom:
						results.BorderBottom = this.ParseBorder(value);
						break;
					case TablePosition:
						results.TablePosition = this.ParseTablePosition(value);
						break;
					default:
						throw new CssParserException("Unsupported style property '" + name + "'.");
				}
			}

			return results;
		}

		/// <summary>
		/// Tokens are read in the order width, line style, color, each optional; a token that fails
		/// one parser is offered to the next. E.g. "solid red" gives style and color, while "red 1"
		/// consumes only "red", leaving i at 1 against 2 tokens, so it throws.
		/// </summary>
		private CssBorder ParseBorder(string value)
		{
			string[] items = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			CssBorder border = new CssBorder();
			int i = 0;
			if (i < items.Length)
			{
				try
				{
					border.Width = ParseNumber(items[i]);
					i++;
				}
				catch (CssParserException)
				{
				}
			}

			if (i < items.Length)
			{
				try
				{
					border.LineStyle = ParseBorderLineStyle(items[i]);
					i++;
				}
				catch (CssParserException)
				{
				}
			}

			if (i < items.Length)
			{
				try
				{
					border.Color = ParseColor(items[i]);
					i++;
				}
				catch (CssParserException)
				{
				}
			}

			// Throws when a token was left unconsumed or the value was empty.
			if (i != items.Length || items.Length == 0)
			{
				throw new CssParserException("Invalid border style:  " + value);
			}

			return border;
		}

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
		/// Follows the CSS shorthand order top, right, bottom, left; e.g. "1 2" gives top and
		/// bottom 1 and left and right 2, and "1 2 3" gives top 1, sides 2, bottom 3.
		/// </summary>
		private void ParsePadding(string value, CssProperties properties)
		{
			string[] components = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			if (components.Length == 1)
			{
				double paddingLeftRightAndBottom = ParseNumber(components[0]);
				properties.PaddingLeft = paddingLeftRightAndBottom;
				properties.PaddingTop = paddingLeftRightAndBottom;
				properties.PaddingRight = paddingLeftRightAndBottom;
				properties.PaddingBottom = paddingLeftRightAndBottom;
			}
			else if (components.Length == 2)
			{
				double paddingValue = ParseNumber(components[0]);
				double paddingNS = ParseNumber(components[1]);
				properties.PaddingLeft = paddingNS;
				properties.PaddingTop = paddingValue;
				properties.PaddingRight = paddingNS;
				properties.PaddingBottom = paddingValue;
			}
			else if (components.Length == 3)
			{
				double paddingTop = ParseNumber(components[0]);
				double paddingLeftRight = ParseNumber(components[1]);
				double paddingBottom = ParseNumber(components[2]);
				properties.PaddingLeft = paddingLeftRight;
				properties.PaddingTop = paddingTop;
				properties.PaddingRight = paddingLeftRight;
				properties.PaddingBottom = paddingBottom;
			}
			else if (components.Length == 4)
			{
				double paddingTop = ParseNumber(components[0]);
				double paddingRight = ParseNumber(components[1]);
				double paddingBottom = ParseNumber(components[2]);
				double paddingLeft = ParseNumber(components[3]);
				properties.PaddingLeft = paddingLeft;
				properties.PaddingTop = paddingTop;
				properties.PaddingRight = paddingRight;
				properties.PaddingBottom = paddingBottom;
			}
			else
			{
				throw new CssParserException("There must be 1 to 4 padding component values.");
			}
		}

		private CssWidthValue ParseWidth(string value)
		{
			CssWidthValue cssWidth;
			double width;
			// "50%" gives Value 50 with IsPercentage true; a lone "%" leaves an empty number and
			// throws.
			if (value.EndsWith("%"))
			{
				width = ParseNumber(value.Substring(0, value.Length - 1));
				cssWidth = new CssWidthValue() { Value = width, IsPercentage = true };
			}
			else
			{
				width = ParseNumber(value);
				cssWidth = new CssWidthValue() { Value = width, IsPercentage = false };
			}
			return cssWidth;
		}

		/// <summary>
		/// Only the exact lowercase keywords are accepted; numeric weights such as "700" throw.
		/// </summary>
		private static CssFontWeight ParseFontWeight(string value)
		{
			if (value == "bold")
			{
				return CssFontWeight.Bold;
			}
			else if (value == "normal")
			{
				return CssFontWeight.Normal;
			}
			else
			{
				throw new CssParserException("Invalid font weight value: " + value);
			}
		}

		private static CssFontStyle ParseFontStyle(string value)
		{
			if (value == "italic")
			{
				return CssFontStyle.Italic;
			}
			else if (value == "normal")
			{
				return CssFontStyle.Normal;
			}
			else
			{
				throw new CssParserException("Invalid font style value: " + value);
			}
		}

		/// <summary>
		/// Keywords are matched exactly and case-sensitively; anything else throws.
		/// </summary>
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

		private System.Drawing.Color ParseColor(string value)
		{
			KnownColor knownColor;
			// With ignoreCase, any KnownColor name is accepted in any case, e.g. "Red" or "red";
			// Enum.TryParse also accepts integer text, which maps to that enum value.
			if (Enum.TryParse(value, true, out knownColor))
			{
				return System.Drawing.Color.FromKnownColor(knownColor);
			}
			int hexColor;
			// The hex digits after '#' are parsed first and the length is checked afterwards, so
			// lengths other than 4 or 7 fall through to the exception; a 7-character value is ORed
			// with 0xFF000000 to make it fully opaque.
			if (value.StartsWith("#") && Int32.TryParse(value.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hexColor))
			{
				// Each short digit is scaled from 0-15 to 0-255, e.g. "#F0F" gives hexColor 0xF0F,
				// so r = 15/15 → 255, g = 0 → 0, b = 15/15 → 255.
				if (value.Length == 4)
				{
					// #RGB
					float r = (hexColor >> 8) / 15.0F;
					float g = ((hexColor >> 4) & 0xF) / 15.0F;
					float b = (hexColor & 0xF) / 15.0F;
					return System.Drawing.Color.FromArgb((int) (r * 255), (int) (g * 255), (int) (b * 255));
				}
				else if (value.Length == 7)
				{
					// #RRGGBB
					return System.Drawing.Color.FromArgb(unchecked((int)0xFF000000) | hexColor);
				}
			}
			throw new CssParserException("Invalid color value:  " + value);
		}

		/// <summary>
		/// Invariant culture with NumberStyles.Float accepts "1.5" regardless of locale and also
		/// exponent forms such as "1e2", while unit suffixes like "10px" are rejected.
		/// </summary>
		private double ParseNumber(string value)
		{
			double result;
			if (Double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
			{
				return result;
			}
			throw new CssParserException("Invalid number '" + value + "'.");
		}

		private CssTablePosition ParseTablePosition(string value)
		{
			switch (value)
			{
				case "top":
					return CssTablePosition.Top;
				case "bottom":
					return CssTablePosition.Bottom;
				default:
					throw new CssParserException("Invalid table-position value: " + value);
			}
		}
	}
}
