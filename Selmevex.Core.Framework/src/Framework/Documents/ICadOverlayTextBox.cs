using System;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A rich-text box laid over the 3D view, with an optional leader line to a 3D point.
    /// </summary>
    public interface ICadOverlayTextBox : ICadDisplayableChild
    {
        string RichText { get; set; }

        string TextBoxBoxType { get; set; }

        string TextBoxLeaderLineType { get; set; }

        string TextBoxBorderWidth { get; set; }

        string TextBoxBorderColor { get; set; }

        string TextBoxBackgroundColor { get; set; }

        float TextBoxWidth { get; set; }

        bool HasLeaderLineStart { get; set; }

        Vector3d LeaderLineStart { get; set; }

        Vector2d LeaderLineEnd { get; set; }
    }
}
