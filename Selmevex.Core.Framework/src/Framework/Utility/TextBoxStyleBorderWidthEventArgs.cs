using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the text box border width.</summary>
    public class TextBoxStyleBorderWidthEventArgs : EventArgs
    {
        public readonly string borderWidth;

        public TextBoxStyleBorderWidthEventArgs(string borderWidth)
        {
            this.borderWidth = borderWidth;
        }
    }
}
