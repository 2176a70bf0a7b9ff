/*
 * Holds the result of parsing a style string, with every property nullable so that null means "not
 * specified". CssBorder groups an optional width, line style and color for one edge. UpdateFrom
 * overlays one set onto another by copying only the non-null properties, so specified values
 * override and unspecified ones leave the target intact. Borders and widths are copied by
 * reference, which leaves both objects sharing the same instances.
 */
using System.Drawing;

namespace Selmevex.Core.Framework.Documents
{
	public class CssBorder
	{
		public Color? Color { get; set; }
		public double? Width { get; set; }
		public CssBorderLineStyle? LineStyle { get; set; }
	}

	public class CssProperties
	{
		public Color? BackgroundColor { get; set; }
		public double? BorderSpacing { get; set; }
		/// <summary>
		/// Passing null clears all four sides at once.
		/// </summary>
		public void SetPadding(double? value)
		{
			PaddingLeft = value;
			PaddingTop = value;
			PaddingRight = value;
			PaddingBottom = value;
		}

		public double? PaddingLeft { get; set; }
		public double? PaddingTop { get; set; }
		public double? PaddingRight { get; set; }
		public double? PaddingBottom { get; set; }

		public CssWidthValue Width { get; set; }
		public double? Height { get; set; }
		public Color? Color { get; set; }
		public CssTextAlign? TextAlign { get; set; }
		public CssVerticalAlign? VerticalAlign { get; set; }
		public CssFontWeight? FontWeight { get; set; }
		public double? FontSize { get; set; }
		public CssFontStyle? FontStyle { get; set; }
		public CssColumnSpan? ColumnSpan { get; set; }

		public CssBorder BorderLeft { get; set; }
		public CssBorder BorderTop { get; set; }
		public CssBorder BorderRight { get; set; }
		public CssBorder BorderBottom { get; set; }

		public CssBorder TableBorder { get; set; }

		public CssTablePosition? TablePosition { get; set; }

		/// <summary>
		/// The same instance is assigned to every side.
		/// </summary>
		public void SetBorder( CssBorder value)
		{
			BorderLeft   = value;
			BorderTop    = value;
			BorderRight  = value;
			BorderBottom = value;
		}

		/// <summary>
		/// Copies all properties that are set from source to this.
		/// </summary>
		public void UpdateFrom( CssProperties source)
		{
			// A null source leaves this object unchanged.
			if ( source == null)
			{
				return;
			}

			if (source.BackgroundColor != null)
			{
				this.BackgroundColor = source.BackgroundColor;
			}
			if (source.BorderSpacing != null)
			{
				this.BorderSpacing = source.BorderSpacing;
			}
			if (source.PaddingLeft != null)
			{
				this.PaddingLeft = source.PaddingLeft;
			}
			if (source.PaddingTop != null)
			{
				this.PaddingTop = source.PaddingTop;
			}
			if (source.PaddingRight != null)
			{
				this.PaddingRight = source.PaddingRight;
			}
			if (source.PaddingBottom != null)
			{
				this.PaddingBottom = source.PaddingBottom;
			}
			// Width is copied as a shared reference, so later changes to its Value or IsPercentage
			// show in both objects.
			if (source.Width != null)
			{
				this.Width = source.Width;
			}
			if (source.Height != null)
			{
				this.Height = source.Height;
			}
			if (source.Color != null)
			{
				this.Color = source.Color;
			}
			if (source.TextAlign != null)
			{
				this.TextAlign = source.TextAlign;
			}
			if (source.VerticalAlign != null)
			{
				this.VerticalAlign = source.VerticalAlign;
			}
			if (source.FontWeight != null)
			{
				this.FontWeight = source.FontWeight;
			}
			if (source.FontSize != null)
			{
				this.FontSize = source.FontSize;
			}
			if (source.FontStyle != null)
			{
				this.FontStyle = source.FontStyle;
			}
			if (source.ColumnSpan != null)
			{
				this.ColumnSpan = source.ColumnSpan;
			}
			// Borders are replaced whole rather than merged member by member, so a source border
			// with only a color set clears this object's width and style for that edge.
			if (source.TableBorder != null)
			{
				this.TableBorder = source.TableBorder;
			}
			if (source.BorderLeft != null)
			{
				this.BorderLeft = source.BorderLeft;
			}
			if (source.BorderTop != null)
			{
				this.BorderTop = source.BorderTop;
			}
			if (source.BorderRight != null)
			{
				this.BorderRight = source.BorderRight;
			}
			if (source.BorderBottom != null)
			{
				this.BorderBottom = source.BorderBottom;
			}
			if (source.TablePosition != null)
			{
				this.TablePosition = source.TablePosition;
			}
		}
	}
}
