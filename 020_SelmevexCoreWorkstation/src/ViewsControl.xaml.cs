using System.Windows.Controls;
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
        }

        public ViewsViewModel ViewModel
        {
            get { return DataContext as ViewsViewModel; }
            set { DataContext = value; }
        }
    }
}
