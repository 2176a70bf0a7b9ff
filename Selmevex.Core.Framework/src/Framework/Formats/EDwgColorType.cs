namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// How a DWG export gives colours. The export code and the preferences spell the values
    /// differently; both spellings name the same value.
    /// </summary>
    public enum EDwgColorType
    {
        /// <summary>
        /// A palette index where the colour is on the palette, else red, green and blue.
        /// </summary>
        ByIndex,
        UseIndexColor = ByIndex,

        /// <summary>
        /// Always red, green and blue.
        /// </summary>
        ByRgb,
        UseRgbColor = ByRgb
    }
}
