/*
 * Checks that CssParser reads one style string mixing font, alignment, border, width, column-span
 * and padding declarations, and that each of several malformed strings throws CssParserException.
 */
using System.Drawing;
using Selmevex.Core.Framework.Documents;
using Xunit;

namespace Selmevex.Core.Tests.Documents
{
    public class CssParserTests
    {
        [Fact]
        public void ParsesFontAlignmentBorderWidthAndColumnSpan()
        {
            // border sets every side to width 1, solid, red, and the later border-left: dashed
            // changes the left side. The assertions expect that side's width to be null
            // afterwards, while the top side keeps all three values.
            CssProperties css = new CssParser().Parse(
                "font-size: 12; font-weight: bold; font-style: italic; text-align: center; vertical-align: top;" +
                " border: 1 solid red; border-left: dashed; width: 50%; column-span: all; padding: 1 2 3");

            Assert.Equal(12, css.FontSize);
            Assert.Equal(CssFontWeight.Bold, css.FontWeight);
            Assert.Equal(CssFontStyle.Italic, css.FontStyle);
            Assert.Equal(CssTextAlign.Center, css.TextAlign);
            Assert.Equal(CssColumnSpan.All, css.ColumnSpan);
            Assert.Equal(1, css.BorderTop.Width);
            Assert.Equal(CssBorderLineStyle.Solid, css.BorderTop.LineStyle);
            Assert.Equal(Color.Red.ToArgb(), css.BorderTop.Color.Value.ToArgb());
            Assert.Equal(CssBorderLineStyle.Dashed, css.BorderLeft.LineStyle);
            Assert.Null(css.BorderLeft.Width);
            Assert.True(css.Width.IsPercentage);
            Assert.Equal(50, css.Width.Value);
            // Three padding values map to top, right and bottom, and left copies right: 1 2 3
            // gives top 1, right 2, bottom 3, left 2.
            Assert.Equal(new double?[] { 1, 2, 3, 2 }, new[] { css.PaddingTop, css.PaddingRight, css.PaddingBottom, css.PaddingLeft });
        }

        /// <summary>
        /// Each string breaks one rule: a missing colon, an unknown property name, border parts in
        /// an order the parser refuses, a px width, and five padding values.
        /// </summary>
        [Theory]
        [InlineData("font-size 12")]
        [InlineData("colour: red")]
        [InlineData("border: red solid")]
        [InlineData("width: 50px")]
        [InlineData("padding: 1 2 3 4 5")]
        public void MalformedStyleRaisesCssParserException(string style)
        {
            Assert.Throws<CssParserException>(() => new CssParser().Parse(style));
        }
    }
}
