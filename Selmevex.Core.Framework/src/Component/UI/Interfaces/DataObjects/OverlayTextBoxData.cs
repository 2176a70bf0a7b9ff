using System;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The layout of an overlay text box as the viewer reports it when one is placed or edited:
    /// its occurrence, box style, leader line and rich text.
    /// </summary>
    [Serializable]
    public class OverlayTextBoxData
    {
        public int occurrenceId;
        public string textBoxBoxType;
        public string textBoxLeaderLineType;
        public string textBoxBorderWidth;
        public string textBoxBorderColor;
        public string textBoxBackgroundColor;
        public bool hasLeaderLine3dAnchorPoint;
        public Vector3d leaderLine3dAnchorPoint = new Vector3d();
        public Vector2d end = new Vector2d();
        public float width;
        public string richText;
    }
}
