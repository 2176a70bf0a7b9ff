using System;
using System.IO;

namespace Selmevex.Core.Framework.Primitives.TextGeneration
{
    /// <summary>
    /// The font asked of the text generator (a font file or a family name) cannot be found. It is
    /// a FileNotFoundException, so callers catching a missing font file catch it too.
    /// </summary>
    [Serializable]
    public class FontNotFoundException : FileNotFoundException
    {
        public FontNotFoundException(string font)
            : base("Font not found: " + font, font)
        {
        }
    }
}
