namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// Horizontal placement of text relative to its location point.
    /// </summary>
    public enum TextHorizontalAlignment
    {
        Left,
        Center,
        Right
    }
}
