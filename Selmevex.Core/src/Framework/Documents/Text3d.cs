/*
 * Serializable text value with a font and a color, exposed through virtual properties over plain
 * fields. Two instances compare equal when their text and color match, and DeepCopy starts from a
 * field-by-field clone.
 */
#region

using System;
using System.Drawing;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility.Math;

#endregion

namespace Selmevex.Core.Framework.Documents
{
    [Serializable]
    public class Text3d : IText3d
    {
        /// <summary>
        /// Starts as an empty string so Equals can call text.Equals before Text is ever set.
        /// </summary>
        private string text = "";

        public virtual string Text
        {
            get { return text; }
            set { text = value; }
        }

        private Font textFont;
        public virtual Font TextFont
        {
            get { return textFont; }
            set { textFont = value; }
        }


        private Color textColor;

        public virtual Color TextColor
        {
            get { return textColor; }
            set { textColor = value; }
        }

        public bool Equals(IText3d other)
        {
            return text.Equals(other.Text) && textColor.Equals(other.TextColor);
        }

        public IText3d DeepCopy()
        {
            Text3d copy = (Text3d) MemberwiseClone();
            // String.Clone returns the same instance, so the copy shares the immutable text
            // string; textFont also remains the same Font object as in the original.
            copy.text = (string) text.Clone();
            return copy;
        }
    }
}
