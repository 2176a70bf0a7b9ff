namespace Selmevex.Core.Workstation
{
    using System.Windows;
    using System.Windows.Controls;
    using Selmevex.Core.Framework.DynamicObjectModel;
    using Selmevex.Core.Framework.Utility;

    /// <summary>
    /// The query statements of a find or query panel, bound to its view model, with buttons that
    /// add a statement and select the occurrences found.
    /// </summary>
    public partial class FindControl : UserControl, IFindView
    {
        public FindControl()
        {
            InitializeComponent();
        }

        /// <summary>The view model the panel is bound to (also the data context).</summary>
        public FindViewModel ViewModel
        {
            get { return DataContext as FindViewModel; }
            set { DataContext = value; }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.AddQueryStatement?.Invoke();
        }
    }
}
