namespace Selmevex.Core.Framework
{
    /// <summary>How highlighted objects are drawn: the selection color or the query color.</summary>
    public enum EHighlightStyle
    {
        Default,
        Query
    }
}
