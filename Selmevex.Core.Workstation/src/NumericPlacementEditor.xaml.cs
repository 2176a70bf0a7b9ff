/*
 * Code-behind for a window that edits a placement held in the main window's view model. Whenever
 * the view model is assigned or a placement changes, the text of the three position and three
 * rotation boxes is written back to their bound properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Interaction logic for NumericPlacementEditor.xaml
    /// </summary>
    public partial class NumericPlacementEditor : Window
    {
        public MainWindowViewModel ViewModel
        {
            get => (MainWindowViewModel) DataContext;
            set
            {
                DataContext = value;
                // Runs after DataContext changes, so the text boxes' current values are written
                // into the newly assigned model.
                SyncAllValues();
            }
        }
        
        public NumericPlacementEditor()
        {
            InitializeComponent();
        }

        private void SyncAllValues()
        {
            // UpdateSource writes each box's text into its bound property; the null-conditional
            // operators skip any box that is missing or has no binding.
            PositionXTextBox?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            PositionYTextBox?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            PositionZTextBox?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            RotationZTextBox?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            RotationYTextBox?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            RotationXTextBox?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        public void PlacementChanged(object sender, RoutedEventArgs e)
        {
            SyncAllValues();
        }

        /// <summary>
        /// Has an event-handler signature and calls the window's parameterless Close.
        /// </summary>
        void Close(object d, EventArgs e)
        {
            Close();
        }
        
    }
}
