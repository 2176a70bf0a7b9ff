using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the text box border color.</summary>
    public class TextBoxStyleBorderColorEventArgs : EventArgs
    {
        public readonly string borderColor;

        public TextBoxStyleBorderColorEventArgs(string borderColor)
        {
            this.borderColor = borderColor;
        }
    }
}
