/*
 * Code-behind for a style-editor window whose ViewModel property gets and sets its DataContext,
 * cast to MainWindowViewModel.
 */
using System.Windows;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Interaction logic for RichTextStyleEditor.xaml
    /// </summary>
    public partial class RichTextStyleEditor : Window
    {
        public MainWindowViewModel ViewModel
        {
            get => (MainWindowViewModel) DataContext;
            set { DataContext = value; }
        }

        public RichTextStyleEditor()
        {
            InitializeComponent();
        }
    }
}
