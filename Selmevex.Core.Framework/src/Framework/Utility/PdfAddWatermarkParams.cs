namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// How a watermark is placed, whatever it shows. Positions are in points from the aligned
    /// edge, or in percent of the page when percentageVals is set.
    /// </summary>
    public class PdfAddWatermarkParams
    {
        /// <summary>Keeps the watermark at the same place and size when printing on other paper.</summary>
        public bool fixedPrint;

        public PdfHorizAlign horizAlign;

        public float horizValue;

        public PdfVertAlign vertAlign;

        public float vertValue;

        /// <summary>From 0 (invisible) to 1 (opaque).</summary>
        public float opacity = 1f;

        /// <summary>Whether horizValue and vertValue are percentages of the page size.</summary>
        public bool percentageVals;

        /// <summary>Counter-clockwise, in degrees.</summary>
        public float rotation;

        /// <summary>Size factor; 1 keeps the natural size.</summary>
        public float scale = 1f;

        public bool showOnPrint = true;

        public bool showOnScreen = true;

        public PdfPageRange targetRange;

        /// <summary>Draws the watermark over the page content rather than under it.</summary>
        public bool zOrderTop = true;
    }
}
