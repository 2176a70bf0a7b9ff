namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// The dash pattern a line is drawn with.
    /// </summary>
    public enum LineFont
    {
        Center,
        Continuous,
        Dashed,
        Dotted,
        None,
        Phantom,
        Simple
    }
}
