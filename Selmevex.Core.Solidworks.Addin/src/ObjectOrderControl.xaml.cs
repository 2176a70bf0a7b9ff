/*
 * Code-behind for a list that lets the user reorder PDF sections: the Up and Down handlers move
 * ObjectOrderViewModel.SelectedSection one place within its ObjectOrder list.
 */
namespace Selmevex.Core.Solidworks.Addin
{
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	///     Interaction logic for ObjectOrderControl.xaml
	/// </summary>
	public partial class ObjectOrderControl : UserControl
	{
		public ObjectOrderControl()
		{
			InitializeComponent();
		}

		public ObjectOrderViewModel ViewModel
		{
			get { return (ObjectOrderViewModel)DataContext; }
			set { DataContext = value; }
		}

		private void HandleMoveUp(object sender, RoutedEventArgs e)
		{
			MoveSelection(-1);
		}

		private void HandleMoveDown(object sender, RoutedEventArgs e)
		{
			MoveSelection(1);
		}

		/// <summary>
		/// Clamps the target index to the list bounds, so moving the first item up or the last item
		/// down leaves it where it is; for example, index 0 with delta -1 stays 0. The moved item
		/// is selected again at the end.
		/// </summary>
		private void MoveSelection(int delta)
		{
			SectionDetails section = ViewModel.SelectedSection;
			if (section == null)
				return;

			int oldIndex = ViewModel.ObjectOrder.IndexOf(section);
			int newIndex = oldIndex + delta;
			if (newIndex < 0)
				newIndex = 0;
			if (newIndex >= ViewModel.ObjectOrder.Count)
				newIndex = ViewModel.ObjectOrder.Count - 1;

			ViewModel.ObjectOrder.RemoveAt(oldIndex);
			ViewModel.ObjectOrder.Insert(newIndex, section);
			ViewModel.SelectedSection = section;
		}
	}
}
