/*
 * Holds optional style values for a document element, where null means unset. SetPadding and
 * SetBorder fill all four sides at once. UpdateFrom overlays one set of properties onto another,
 * so later sources win only for the values they actually set.
 */
using System.Drawing;

namespace Selmevex.Core.Component.Cad.Implementation.Documents {
	public class CssProperties {
		public Color? BackgroundColor { get; set; }
		public double? BorderSpacing { get; set; }

		/// <summary>
		/// Passing null clears all four paddings.
		/// </summary>
		public void SetPadding(double? value) {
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

		/// <summary>
		/// Assigns the same value to all four sides and leaves TableBorder unchanged; passing null
		/// clears every side.
		/// </summary>
		public void SetBorder(CssBorder value) {
			BorderLeft = value;
			BorderTop = value;
			BorderRight = value;
			BorderBottom = value;
		}

		/// <summary>
		/// Copies only the values that are set in source and keeps this object's own values
		/// everywhere else, so UpdateFrom can never clear a value. For example, if this object has
		/// PaddingLeft 2 and source has PaddingLeft null and PaddingTop 5, the result is
		/// PaddingLeft 2 and PaddingTop 5. A null source changes nothing.
		/// </summary>
		public void UpdateFrom(CssProperties source) {
			if (source == null) {
				return;
			}

			if (source.BackgroundColor.HasValue) {
				BackgroundColor = source.BackgroundColor;
			}
			if (source.BorderSpacing.HasValue) {
				BorderSpacing = source.BorderSpacing;
			}
			if (source.PaddingLeft.HasValue) {
				PaddingLeft = source.PaddingLeft;
			}
			if (source.PaddingTop.HasValue) {
				PaddingTop = source.PaddingTop;
			}
			if (source.PaddingRight.HasValue) {
				PaddingRight = source.PaddingRight;
			}
			if (source.PaddingBottom.HasValue) {
				PaddingBottom = source.PaddingBottom;
			}
			// Width and the border properties are tested against null instead of HasValue, but
			// they follow the same overlay rule.
			if (source.Width != null) {
				Width = source.Width;
			}
			if (source.Height.HasValue) {
				Height = source.Height;
			}
			if (source.Color.HasValue) {
				Color = source.Color;
			}
			if (source.TextAlign.HasValue) {
				TextAlign = source.TextAlign;
			}
			if (source.VerticalAlign.HasValue) {
				VerticalAlign = source.VerticalAlign;
			}
			if (source.FontWeight.HasValue) {
				FontWeight = source.FontWeight;
			}
			if (source.FontSize.HasValue) {
				FontSize = source.FontSize;
			}
			if (source.FontStyle.HasValue) {
				FontStyle = source.FontStyle;
			}
			if (source.ColumnSpan.HasValue) {
				ColumnSpan = source.ColumnSpan;
			}
			if (source.TableBorder != null) {
				TableBorder = source.TableBorder;
			}
			if (source.BorderLeft != null) {
				BorderLeft = source.BorderLeft;
			}
			if (source.BorderTop != null) {
				BorderTop = source.BorderTop;
			}
			if (source.BorderRight != null) {
				BorderRight = source.BorderRight;
			}
			if (source.BorderBottom != null) {
				BorderBottom = source.BorderBottom;
			}
		}
	}
}
