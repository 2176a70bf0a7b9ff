using System.Drawing;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using System;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    /// <summary>
    /// Style data for three-dimensional text: the text, its font and its colour.
    /// </summary>
    [Serializable]
    public class Text3d : IText3d
    {
        #region Properties

        /// <summary>
        /// Get or Set the text to display in 3D 
        /// </summary>
        public virtual string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
            }
        }

        /// <summary>
        /// Get or Set the font for the 3d text.
        /// </summary>
        public virtual Font TextFont
        {
            get
            {
                return textFont;
            }
            set
            {
                textFont = value;
            }
        }

        /// <summary>
        /// Get or Set the colour of the text as displayed in Live View
        /// </summary>
        public virtual Color TextColor
        {
            get
            {
                return textColor;
            }
            set
            {
                textColor = value;
            }
        }

        #endregion

        #region IEquatable<IText3d> Members

        public bool Equals(IText3d other)
        {
            // Font is not compared, so two texts differing only in font are equal. Throws when
            // other or its text is null.
            return text.Equals(other.Text) && textColor.Equals(other.TextColor);
        }

        #endregion

        /// <summary>
        /// Shallow clone: the font instance is shared with the copy. Color is a value type, so it
        /// is copied.
        /// </summary>
        public IText3d DeepCopy()
        {
            var newText3d = (Text3d)MemberwiseClone();
            // Throws if Text was set to null.
            newText3d.text = (string)text.Clone();
            return newText3d;
            
        }

        #region Member Variables

        private string text = "";
        private Font textFont;
        private Color textColor;

        #endregion
    }
}
