namespace Selmevex.Core.Workstation
{
    using System.Windows.Controls;
    using Selmevex.Core.Framework.DynamicObjectModel;

    /// <summary>
    /// The workspace panel: the imports and exports of the project, bound to its view model.
    /// </summary>
    public partial class WorkspaceControl : UserControl
    {
        public WorkspaceControl()
        {
            InitializeComponent();
        }

        /// <summary>The view model the lists are bound to (also the data context).</summary>
        public WorkspaceViewModel ViewModel
        {
            get { return DataContext as WorkspaceViewModel; }
            set { DataContext = value; }
        }
    }
}
