/*
 * Hosts the annotation settings panel and exposes its DataContext as a typed view model.
 */
using System.Windows.Controls;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// The annotation settings panel.
    /// </summary>
    public partial class AnnotationToolControl : UserControl
    {
        public AnnotationToolControl()
        {
            InitializeComponent();
        }

        public AnnotationToolViewModel ViewModel
        {
            // Null when the DataContext is unset or of another type.
            get { return DataContext as AnnotationToolViewModel; }
            set { DataContext = value; }
        }
    }
}
