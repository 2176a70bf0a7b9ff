using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the rich text alignment.</summary>
    public class RichTextStyleAlignmentEventArgs : EventArgs
    {
        public readonly string alignment;

        public RichTextStyleAlignmentEventArgs(string alignment)
        {
            this.alignment = alignment;
        }
    }
}
