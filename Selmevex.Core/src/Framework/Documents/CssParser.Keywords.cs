/*
 * Declares the keyword values accepted for font, table, alignment, border and column-span styling,
 * and the parser contract that turns a style string into CssProperties.
 */
namespace Selmevex.Core.Framework.Documents
{
	public enum CssFontWeight
	{
		Normal,
		Bold
	}

	public enum CssFontStyle
	{
		Normal,
		Italic
	}

	public enum CssTablePosition
	{
		Top,
		Bottom
	}

	public enum CssTextAlign
	{
		Left,
		Right,
		Center,
		Justify
	}

	public enum CssVerticalAlign
	{
		Top,
		Middle,
		Bottom
	}

	public enum CssBorderLineStyle
	{
		None,
		Solid,
		Dashed
	}

	public enum CssColumnSpan
	{
		None,
		All
	}

	public interface ICssParser
	{
		CssProperties Parse(string style);
	}
}
