using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the rich text italic switch.</summary>
    public class RichTextStyleItalicEventArgs : EventArgs
    {
        public readonly bool italic;

        public RichTextStyleItalicEventArgs(bool italic)
        {
            this.italic = italic;
        }
    }
}
