using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the text box background color.</summary>
    public class TextBoxStyleBackgroundColorEventArgs : EventArgs
    {
        public readonly string backgroundColor;

        public TextBoxStyleBackgroundColorEventArgs(string backgroundColor)
        {
            this.backgroundColor = backgroundColor;
        }
    }
}
