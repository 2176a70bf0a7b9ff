using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Drawing;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>
    /// The annotation style being edited (text, font, colors, alignment) and which parts of it the user changed, to apply to the selected 3D annotations.
    /// </summary>
    public class AnnotationSettings : INotifyPropertyChanged
    {
        private string text;

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                TextChanged = true;
                OnPropertyChanged();
            }
        }

        /// <summary>Text was set since the last ResetToCleanState.</summary>
        public bool TextChanged { get; private set; }

        private Font font;

        public Font Font
        {
            get { return font; }
            set
            {
                font = value;
                FontChanged = true;
                OnPropertyChanged();
            }
        }

        /// <summary>Font was set since the last ResetToCleanState.</summary>
        public bool FontChanged { get; private set; }

        private float textHeightInMeters;

        /// <summary>The text height to give; 0 or less keeps each annotation's own height.</summary>
        public float TextHeightInMeters
        {
            get { return textHeightInMeters; }
            set
            {
                textHeightInMeters = value;
                OnPropertyChanged();
            }
        }

        private Color textColor;

        public Color TextColor
        {
            get { return textColor; }
            set
            {
                textColor = value;
                TextColorChanged = true;
                OnPropertyChanged();
            }
        }

        /// <summary>TextColor was set since the last ResetToCleanState.</summary>
        public bool TextColorChanged { get; private set; }

        private Color fillColor;

        public Color FillColor
        {
            get { return fillColor; }
            set
            {
                fillColor = value;
                FillColorChanged = true;
                OnPropertyChanged();
            }
        }

        /// <summary>FillColor was set since the last ResetToCleanState.</summary>
        public bool FillColorChanged { get; private set; }

        private Color borderColor;

        public Color BorderColor
        {
            get { return borderColor; }
            set
            {
                borderColor = value;
                BorderColorChanged = true;
                OnPropertyChanged();
            }
        }

        /// <summary>BorderColor was set since the last ResetToCleanState.</summary>
        public bool BorderColorChanged { get; private set; }

        private bool hasFillColor;

        public bool HasFillColor
        {
            get { return hasFillColor; }
            set
            {
                hasFillColor = value;
                HasFillColorChanged = true;
                OnPropertyChanged();
            }
        }

        /// <summary>HasFillColor was set since the last ResetToCleanState.</summary>
        public bool HasFillColorChanged { get; private set; }

        private bool hasBorderColor;

        public bool HasBorderColor
        {
            get { return hasBorderColor; }
            set
            {
                hasBorderColor = value;
                HasBorderColorChanged = true;
                OnPropertyChanged();
            }
        }

        /// <summary>HasBorderColor was set since the last ResetToCleanState.</summary>
        public bool HasBorderColorChanged { get; private set; }

        private TextHorizontalAlignment horizontalAlignment;

        public TextHorizontalAlignment HorizontalAlignment
        {
            get { return horizontalAlignment; }
            set
            {
                horizontalAlignment = value;
                HorizontalAlignmentChanged = true;
                OnPropertyChanged();
            }
        }

        /// <summary>HorizontalAlignment was set since the last ResetToCleanState.</summary>
        public bool HorizontalAlignmentChanged { get; private set; }

        private TextVerticalAlignment verticalAlignment;

        public TextVerticalAlignment VerticalAlignment
        {
            get { return verticalAlignment; }
            set
            {
                verticalAlignment = value;
                VerticalAlignmentChanged = true;
                OnPropertyChanged();
            }
        }

        /// <summary>VerticalAlignment was set since the last ResetToCleanState.</summary>
        public bool VerticalAlignmentChanged { get; private set; }

        /// <summary>True when any setting was set since the last ResetToCleanState.</summary>
        public bool IsAnySettingChanged
        {
            get { return TextChanged || FontChanged || TextColorChanged || FillColorChanged || BorderColorChanged || HasFillColorChanged || HasBorderColorChanged || HorizontalAlignmentChanged || VerticalAlignmentChanged; }
        }

        /// <summary>Forgets which settings were set (the values stay).</summary>
        public void ResetToCleanState()
        {
            TextChanged = false;
            FontChanged = false;
            TextColorChanged = false;
            FillColorChanged = false;
            BorderColorChanged = false;
            HasFillColorChanged = false;
            HasBorderColorChanged = false;
            HorizontalAlignmentChanged = false;
            VerticalAlignmentChanged = false;
            OnPropertyChanged(nameof(IsAnySettingChanged));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
