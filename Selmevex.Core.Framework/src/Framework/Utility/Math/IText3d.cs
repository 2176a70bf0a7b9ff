using System;
using System.Drawing;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A piece of text with its colour.
    /// </summary>
    public interface IText3d
    {
        string Text { get; }

        Color TextColor { get; }
    }
}
