/*
 * Value sets for parsed CSS properties, covering border line style, column span, font style and
 * weight, and horizontal and vertical text alignment.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public enum CssBorderLineStyle
    {
        None,
        Solid,
        Dashed
    };
    
    public enum CssColumnSpan
    {
        None,
        All
    };

    public enum CssFontStyle
    {
        Normal,
        Italic
    };

    public enum CssFontWeight
    {
        Normal,
        Bold
    };

    public enum CssTextAlign
    {
        Left,
        Right,
        Center,
        Justify
    };

    public enum CssVerticalAlign
    {
        Top,
        Middle,
        Bottom
    };

}
