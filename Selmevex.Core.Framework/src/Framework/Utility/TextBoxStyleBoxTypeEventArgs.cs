using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the text box type.</summary>
    public class TextBoxStyleBoxTypeEventArgs : EventArgs
    {
        public readonly string boxType;

        public TextBoxStyleBoxTypeEventArgs(string boxType)
        {
            this.boxType = boxType;
        }
    }
}
