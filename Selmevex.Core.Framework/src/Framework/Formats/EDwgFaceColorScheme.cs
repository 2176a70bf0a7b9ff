namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Where a DWG export puts colours. The export code and the preferences spell the values
    /// differently; both spellings name the same value.
    /// </summary>
    public enum EDwgFaceColorScheme
    {
        /// <summary>
        /// The part's colour goes on its layer and the faces take the layer's colour.
        /// </summary>
        ByPart,
        ColorByLayer = ByPart,

        /// <summary>
        /// Each face carries its own colour (the part's where it has none).
        /// </summary>
        ByFace,
        ColorByFace = ByFace
    }
}
