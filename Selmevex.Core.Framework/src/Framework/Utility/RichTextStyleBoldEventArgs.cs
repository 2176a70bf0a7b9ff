using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the rich text bold switch.</summary>
    public class RichTextStyleBoldEventArgs : EventArgs
    {
        public readonly bool bold;

        public RichTextStyleBoldEventArgs(bool bold)
        {
            this.bold = bold;
        }
    }
}
