using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The viewer's style editor changed the text box leader line type.</summary>
    public class TextBoxStyleLeaderLineTypeEventArgs : EventArgs
    {
        public readonly string leaderLineType;

        public TextBoxStyleLeaderLineTypeEventArgs(string leaderLineType)
        {
            this.leaderLineType = leaderLineType;
        }
    }
}
