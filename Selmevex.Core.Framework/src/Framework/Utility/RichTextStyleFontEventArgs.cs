using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the rich text font.</summary>
    public class RichTextStyleFontEventArgs : EventArgs
    {
        public readonly string font;

        public RichTextStyleFontEventArgs(string font)
        {
            this.font = font;
        }
    }
}
