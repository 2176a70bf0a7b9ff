namespace Selmevex.Core.Workstation
{
    using System.Windows;
    using Selmevex.Core.Framework.Utility;

    /// <summary>
    /// The modeless camera editor of the views tab, bound to the views view model.
    /// </summary>
    public partial class NumericCameraEditor : Window
    {
        public NumericCameraEditor()
        {
            InitializeComponent();
        }

        /// <summary>The views view model the editor is bound to (also the data context).</summary>
        public ViewsViewModel ViewModel
        {
            get { return DataContext as ViewsViewModel; }
            set { DataContext = value; }
        }
    }
}
