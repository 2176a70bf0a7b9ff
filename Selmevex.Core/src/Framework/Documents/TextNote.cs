/*
 * Extends Text3d with a second font, a 3D text location, a leader-line end and color, horizontal
 * and vertical alignment, and a box width, each a plain field behind a virtual property. Equals
 * builds on Text3d's text-and-color test and adds most of the new fields. DeepCopy starts from
 * MemberwiseClone, which also carries over the value fields such as alignments, colors and width,
 * then rebuilds the font and the two location members.
 */
#region

using System;
using System.Drawing;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility.Math;

#endregion

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class TextNote : Text3d, ITextNote
    {
        private Font font;
        public virtual Font Font
        {
            get { return font; }
            set { font = value; }
        }

        private Vector3d textLocation;

        public virtual Vector3d TextLocation
        {
            get { return textLocation; }
            set { textLocation = value; }
        }

        private TextHorizontalAlignment horizontalAlignment;

        public virtual TextHorizontalAlignment HorizontalAlignment
        {
            get { return horizontalAlignment; }
            set { horizontalAlignment = value; }
        }

        private TextVerticalAlignment verticalAlignment;

        public virtual TextVerticalAlignment VerticalAlignment
        {
            get { return verticalAlignment; }
            set { verticalAlignment = value; }
        }

        private Vector3d leaderLineEndLocation;

        public virtual Vector3d LeaderLineEndLocation
        {
            get { return leaderLineEndLocation; }
            set { leaderLineEndLocation = value; }
        }

        private Color leaderLineColor;

        public virtual Color LeaderLineColor
        {
            get { return leaderLineColor; }
            set { leaderLineColor = value; }
        }

        private int textBoxWidth;

        public virtual int TextBoxWidth
        {
            get { return textBoxWidth; }
            set { textBoxWidth = value; }
        }

        public bool Equals(ITextNote other)
        {
            // Starts with Text3d's comparison and then checks this note's own fields pairwise
            // against the interface properties, stopping at the first mismatch.
            return base.Equals(other) && font.Equals(other.Font) && textLocation.Equals(other.TextLocation) &&
                horizontalAlignment.Equals(other.HorizontalAlignment) && verticalAlignment.Equals(other.VerticalAlignment) &&
                leaderLineEndLocation.Equals(other.LeaderLineEndLocation) && leaderLineColor.Equals(other.LeaderLineColor);
        }

        public ITextNote DeepCopy()
        {
            TextNote copy = (TextNote) MemberwiseClone();
            // Assigns through the virtual Text property, so any override of its setter runs during
            // copying.
            copy.Text = (string) Text.Clone();
            // A null font stays null. The inherited text font stays shared with the original.
            copy.font = font == null ? null : (Font) font.Clone();
            // The location fields get new Vector3d objects built from the originals, in place of
            // the references MemberwiseClone carried over.
            copy.textLocation = new Vector3d(textLocation);
            copy.leaderLineEndLocation = new Vector3d(leaderLineEndLocation);
            return copy;
        }
    }
}
