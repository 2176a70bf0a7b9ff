using System;
using System.Drawing;
using Selmevex.Core.Framework.Fingerprints;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A 3D text note with a font, a location, alignment and a leader line.
    /// </summary>
    public interface ITextNote : IText3d, IEquatable<ITextNote>
    {
        Font Font { get; set; }

        Vector3d TextLocation { get; set; }

        TextHorizontalAlignment HorizontalAlignment { get; set; }

        TextVerticalAlignment VerticalAlignment { get; set; }

        Vector3d LeaderLineEndLocation { get; set; }

        Color LeaderLineColor { get; set; }

        ITextNote DeepCopy();

        int TextBoxWidth { get; set; }
    }
}
