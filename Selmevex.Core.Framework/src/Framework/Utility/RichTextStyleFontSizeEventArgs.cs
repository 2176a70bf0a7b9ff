using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the rich text font size.</summary>
    public class RichTextStyleFontSizeEventArgs : EventArgs
    {
        public readonly string size;

        public RichTextStyleFontSizeEventArgs(string size)
        {
            this.size = size;
        }
    }
}
