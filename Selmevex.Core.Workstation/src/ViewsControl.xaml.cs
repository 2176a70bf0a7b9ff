using System.Windows.Controls;
using System.Windows.Input;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// The views panel: the saved views with the buttons that add, capture, delete and mark them.
    /// </summary>
    public partial class ViewsControl : UserControl, IViewsView
    {
        public ViewsControl()
        {
            InitializeComponent();
            DataContextChanged += (sender, e) =>
            {
                if (e.NewValue is ViewsViewModel viewModel)
                {
                    viewModel.RenameViewRequested += OnRenameViewRequested;
                }
            };
        }

        /// <summary>Puts the keyboard in the item's name box; leaving the box renames the view.</summary>
        private void OnRenameViewRequested(object sender, ViewItem item)
        {
            Views.UpdateLayout();
            var container = Views.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
            container?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }

        /// <summary>A name typed into an item's box renames its view.</summary>
        private void NameBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            var box = (TextBox)sender;
            var item = (ViewItem)box.DataContext;
            if (box.Text != item.ViewName)
            {
                item.ViewName = box.Text;
                ViewModel.RenameCommand?.Execute(item);
            }
        }

        public ViewsViewModel ViewModel
        {
            get { return DataContext as ViewsViewModel; }
            set { DataContext = value; }
        }
    }
}
