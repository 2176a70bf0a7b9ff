/*
 * Holds a text note's layout data on top of Text3d: font, anchor point, horizontal and vertical
 * alignment, leader line end point and colour, and text box width. Each is a plain read/write
 * property with no checks. Equals extends the base comparison with most of these values. DeepCopy
 * builds a copy that does not share this class's font or point objects with the source.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Selmevex.Core.Component.Cad.Implementation.Utility.Xml;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Implementation.Utility.Xml;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [Serializable]
    public class TextNote : Text3d, ITextNote
    {
        #region ITextNote Members

        private Font font;
        private Point3d textLocation;
        private TextHorizontalAlignment horizontalAlignment;
        private TextVerticalAlignment verticalAlignment;
        private Point3d leaderLineEndLocation;
        private Color leaderLineColor;

        /// <summary>
        /// Width of the text box. Unlike the other layout values, it is not part of the Equals
        /// comparison.
        /// </summary>
        private int textBoxWidth;
        public virtual Font Font
        {
            get { return font; }
            set { font = value; }
        }

        public virtual Point3d TextLocation
        {
            get { return textLocation; }
            set { textLocation = value; }
        }

        public virtual TextHorizontalAlignment HorizontalAlignment
        {
            get { return horizontalAlignment; }
            set { horizontalAlignment = value; }
        }

        public virtual TextVerticalAlignment VerticalAlignment
        {
            get { return verticalAlignment; }
            set { verticalAlignment = value; }
        }

        public virtual Point3d LeaderLineEndLocation
        {
            get { return leaderLineEndLocation; }
            set { leaderLineEndLocation = value; }
        }

        public virtual Color LeaderLineColor
        {
            get { return leaderLineColor; }
            set { leaderLineColor = value; }
        }

        public virtual int TextBoxWidth
        {
            get { return textBoxWidth; }
            set { textBoxWidth = value; }
        }

        /// <summary>
        /// base.Equals must hold before the layout values are compared, and the first mismatch ends
        /// the check. font.Equals is called on this instance's font, so this note needs a non-null
        /// font.
        /// </summary>
        public bool Equals(ITextNote other)
        {
            return base.Equals(other)
                   && font.Equals(other.Font) && textLocation.Equals(other.TextLocation)
                   && horizontalAlignment.Equals(other.HorizontalAlignment)
                   && verticalAlignment.Equals(other.VerticalAlignment)
                   && leaderLineEndLocation.Equals(other.LeaderLineEndLocation)
                   && leaderLineColor.Equals(other.LeaderLineColor)
                ;
        }

        public ITextNote DeepCopy()
        {
            // MemberwiseClone copies every field, so the alignments, colour and box width already
            // carry over. The lines below replace the text, font and points so the copy holds its
            // own instances.
            TextNote newObject = (TextNote)MemberwiseClone();
            newObject.Text = (string)Text.Clone();
            // The font is cloned only when present, and a null font stays null in the copy.
            newObject.font = font == null ? null : (Font)font.Clone();
            newObject.textLocation = new Point3d(textLocation);
            newObject.leaderLineEndLocation = new Point3d(leaderLineEndLocation);
            return newObject;
        }

        #endregion
    }
}
