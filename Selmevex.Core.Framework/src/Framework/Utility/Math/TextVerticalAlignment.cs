namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// Vertical placement of text relative to its location point.
    /// </summary>
    public enum TextVerticalAlignment
    {
        Top,
        Middle,
        Bottom
    }
}
