/*
 * Code-behind for a style-editor window whose ViewModel property gets and sets its DataContext,
 * cast to MainWindowViewModel.
 */
using System.Windows;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Interaction logic for TextBoxStyleEditor.xaml
    /// </summary>
    public partial class TextBoxStyleEditor : Window
    {
        public MainWindowViewModel ViewModel
        {
            get => (MainWindowViewModel) DataContext;
            set { DataContext = value; }
        }

        public TextBoxStyleEditor()
        {
            InitializeComponent();
        }
    }
}
