using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the rich text color.</summary>
    public class RichTextStyleColorEventArgs : EventArgs
    {
        public readonly string color;

        public RichTextStyleColorEventArgs(string color)
        {
            this.color = color;
        }
    }
}
