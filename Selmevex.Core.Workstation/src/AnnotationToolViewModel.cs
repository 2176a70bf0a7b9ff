using System.ComponentModel;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// State of the annotation settings panel: whether the selection holds annotations to edit.
    /// </summary>
    public class AnnotationToolViewModel : INotifyPropertyChanged
    {
        private bool hasAnnotationSelection;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>True when a GD&amp;T, 3D annotation or overlay text box is selected.</summary>
        public bool HasAnnotationSelection
        {
            get { return hasAnnotationSelection; }
            set
            {
                if (hasAnnotationSelection != value)
                {
                    hasAnnotationSelection = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasAnnotationSelection)));
                }
            }
        }
    }
}
