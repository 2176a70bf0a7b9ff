// Stand-in for the vendor grid control (DevExpress.XtraGrid.GridControl): a plain data grid view
// whose columns and events its main view sets up. Only the members the attribute editor calls.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    /// <summary>
    /// Shows DataSource through MainView.
    /// </summary>
    public class GridControl : UserControl, ISupportInitialize
    {
        private readonly DataGridView grid = new DataGridView();

        public GridControl()
        {
            grid.Dock = DockStyle.Fill;
            Controls.Add(grid);
            RepositoryItems = new RepositoryItemCollection();
            ViewCollection = new List<BaseView>();
        }

        public RepositoryItemCollection RepositoryItems { get; private set; }

        public List<BaseView> ViewCollection { get; private set; }

        public BaseView MainView { get; set; }

        public object DataSource
        {
            get { return grid.DataSource; }
            set { grid.DataSource = value; }
        }

        public void BeginInit()
        {
        }

        /// <summary>
        /// Once the designer code has set up the view, it takes over the data grid view.
        /// </summary>
        public void EndInit()
        {
            var view = MainView as GridView;
            if (view != null)
            {
                view.Attach(grid);
            }
        }
    }
}
