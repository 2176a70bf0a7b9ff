/*
 * Checks the mapping between Color4f and the AutoCAD Color Index palette. ConvertRgbToAci looks up
 * an exact palette match and gives -1 when there is none, ConvertAci2Rgb gives an index's colour,
 * and GetColor reads an AutoCAD Color whether it was made by index or by RGB. Colours are compared
 * through ToUint32, so float differences from the /255 division do not count.
 */
using Autodesk.AutoCAD.Colors;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Dwg.Tests
{
    public class AutoCadColorsTests
    {
        [Fact]
        public void PaletteColoursMapToTheirIndexAndBack()
        {
            Assert.Equal(1, AutoCadColors.ConvertRgbToAci(Color4f.Red));
            // Black is on rows 0 and 7; the lowest row wins.
            Assert.Equal(0, AutoCadColors.ConvertRgbToAci(Color4f.Black));
            Assert.Equal(Color4f.Blue.ToUint32(), AutoCadColors.ConvertAci2Rgb(5).ToUint32());
            Assert.Equal(Color4f.Blue.ToUint32(), AutoCadColors.GetColor(Color.FromColorIndex(ColorMethod.ByAci, 5)).ToUint32());
        }

        /// <summary>
        /// Each row is checked both ways, so the colour must also be the first palette entry that
        /// yields it.
        /// </summary>
        [Theory]
        [InlineData(100, 0, 255, 63)]
        [InlineData(131, 127, 255, 255)]
        [InlineData(143, 82, 145, 165)]
        [InlineData(180, 63, 0, 255)]
        [InlineData(212, 165, 0, 165)]
        [InlineData(249, 38, 19, 23)]
        [InlineData(250, 51, 51, 51)]
        [InlineData(254, 214, 214, 214)]
        public void UpperPaletteRowsHoldTheStandardHuesAndGreys(int index, int red, int green, int blue)
        {
            var color = new Color4f(red / 255f, green / 255f, blue / 255f);

            Assert.Equal(color.ToUint32(), AutoCadColors.ConvertAci2Rgb(index).ToUint32());
            Assert.Equal(index, AutoCadColors.ConvertRgbToAci(color));
        }

        [Fact]
        public void OffPaletteColourHasNoIndexAndIsReadAsRgb()
        {
            // Channels 51, 102, 153 match no palette entry, so there is no index, while an RGB
            // Color reads back unchanged.
            var color = new Color4f(51 / 255f, 102 / 255f, 153 / 255f);

            Assert.Equal(-1, AutoCadColors.ConvertRgbToAci(color));
            Assert.Equal(color.ToUint32(), AutoCadColors.GetColor(Color.FromRgb(51, 102, 153)).ToUint32());
        }
    }
}
