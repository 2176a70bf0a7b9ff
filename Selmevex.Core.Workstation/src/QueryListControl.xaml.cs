namespace Selmevex.Core.Workstation
{
    using System.Windows.Controls;
    using Selmevex.Core.Framework.DynamicObjectModel;
    using Selmevex.Core.Framework.Utility;

    /// <summary>
    /// The list of queries of the project, bound to its view model.
    /// </summary>
    public partial class QueryListControl : UserControl, IQueryListView
    {
        public QueryListControl()
        {
            InitializeComponent();
        }

        /// <summary>The view model the list is bound to (also the data context).</summary>
        public QueryViewModel ViewModel
        {
            get { return DataContext as QueryViewModel; }
            set { DataContext = value; }
        }
    }
}
