/*
 * Code-behind for the PDF settings form. It forwards button clicks to the Action delegates on
 * PdfSettingsViewModel and shows or hides the external-content controls according to the view
 * model's IsExpanded flag.
 */
namespace Selmevex.Core.Solidworks.Addin
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;

	/// <summary>
	///     Interaction logic for PdfSettingsControl.xaml
	/// </summary>
	public partial class PdfSettingsControl : UserControl
	{
		public PdfSettingsControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Setting the view model also subscribes to its PropertyChanged, so every property change,
		/// not only IsExpanded, re-runs the visibility update.
		/// </summary>
		public PdfSettingsViewModel ViewModel
		{
			get { return (PdfSettingsViewModel)DataContext; }
			set
			{
				DataContext = value;
				value.PropertyChanged += value_PropertyChanged;
			}
		}

		/// <summary>
		/// Hidden rather than Collapsed keeps the layout space of the hidden controls reserved. The
		/// Show more button disappears once the form is expanded, and nothing here sets IsExpanded
		/// back to false.
		/// </summary>
		private void value_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (ViewModel.IsExpanded)
			{
				showMoreButton.Visibility = Visibility.Hidden;
				externalContent.Visibility = Visibility.Visible;
				externalContentButton.Visibility = Visibility.Visible;
				externalContentLabel.Visibility = Visibility.Visible;
				externalContentHelpLabel.Visibility = Visibility.Visible;
			}
			else
			{
				showMoreButton.Visibility = Visibility.Visible;
				externalContent.Visibility = Visibility.Hidden;
				externalContentButton.Visibility = Visibility.Hidden;
				externalContentLabel.Visibility = Visibility.Hidden;
				externalContentHelpLabel.Visibility = Visibility.Hidden;
			}
		}

		private void HandleExternalFileButton(object sender, RoutedEventArgs routedEventArgs)
		{
			ViewModel.HandleExternalFileButton();
		}

		/// <summary>
		/// Delete or Backspace removes the selected file from the list, and marking the event
		/// handled stops any further processing of the key.
		/// </summary>
		private void HandleListKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete || e.Key == Key.Back)
			{
				ViewModel.RemoveSelectedItem();
				e.Handled = true;
			}
		}

		private void HandleShowMoreButton(object sender, RoutedEventArgs e)
		{
			ViewModel.IsExpanded = true;
		}

		private void HandleOutputFileButton(object sender, RoutedEventArgs e)
		{
			ViewModel.HandleOutputFileButton();
		}

		private void HandleTemplateFileButton(object sender, RoutedEventArgs e)
		{
			ViewModel.HandleTemplateFileButton();
		}

		private void HandleOkButton(object sender, RoutedEventArgs e)
		{
			ViewModel.HandleOkButton();
		}
	}
}
