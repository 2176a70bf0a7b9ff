using System.ComponentModel;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>A choice of a find statement's drop-down (object type, relationship) by its text.</summary>
    public class FindViewSimpleListItem : INotifyPropertyChanged
    {
        private bool isEnabled = true;

        public FindViewSimpleListItem(string displayText)
        {
            DisplayText = displayText;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayText { get; private set; }

        /// <summary>False while the choice does not fit the statement's other choices.</summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }

        public override bool Equals(object obj)
        {
            return obj is FindViewSimpleListItem other && other.DisplayText == DisplayText;
        }

        public override int GetHashCode()
        {
            return DisplayText == null ? 0 : DisplayText.GetHashCode();
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
