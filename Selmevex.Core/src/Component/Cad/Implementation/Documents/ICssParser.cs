namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// A CSS Parsers is responsible for converting a CSS string to an instance of CssProperties
    /// </summary>
    public interface ICssParser
    {
      /// <summary>
      /// Parses a CSS string into an instance of CssProperties
      /// </summary>
      CssProperties Parse(string style);
    }
}
