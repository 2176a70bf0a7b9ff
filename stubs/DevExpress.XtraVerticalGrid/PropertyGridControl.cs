// Stand-in for the vendor property grid (DevExpress.XtraVerticalGrid.PropertyGridControl): the
// plain Windows Forms property grid, raising the focused-row event over its grid items. The plain
// grid picks its own cell editors (it masks password properties itself), so the editor settings
// (CustomRecordCellEdit, DefaultEditors) are taken and not used. Only the members Selmevex.Core.Component.UI.Implementation.CommonControls calls.
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraVerticalGrid.Events;
using DevExpress.XtraVerticalGrid.Rows;

namespace DevExpress.XtraVerticalGrid
{
    public enum ShowButtonModeEnum
    {
        Default,
        ShowAlways
    }

    /// <summary>
    /// One row per property of the selected object(s).
    /// </summary>
    public class PropertyGridControl : PropertyGrid, ISupportInitialize
    {
        public event FocusedRowChangedEventHandler FocusedRowChanged;
        public event GetCustomRowCellEditEventHandler CustomRecordCellEdit;

        public PropertyGridControl()
        {
            ToolbarVisible = false;
            HelpVisible = false;
            Appearance = new ViewAppearances();
            LookAndFeel = new UserLookAndFeel();
            RepositoryItems = new RepositoryItemCollection();
            DefaultEditors = new DefaultEditors();
            AutoGenerateRows = true;
        }

        public ViewAppearances Appearance { get; private set; }

        public UserLookAndFeel LookAndFeel { get; private set; }

        public RepositoryItemCollection RepositoryItems { get; private set; }

        public DefaultEditors DefaultEditors { get; private set; }

        public bool AutoGenerateRows { get; set; }

        public ShowButtonModeEnum ShowButtonMode { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        /// <summary>
        /// The descriptor of the property a row shows.
        /// </summary>
        public PropertyDescriptor GetPropertyDescriptor(BaseRow row)
        {
            return row.Descriptor;
        }

        /// <summary>
        /// Commits the value being edited.
        /// </summary>
        public void PostEditor()
        {
            Refresh();
        }

        /// <summary>
        /// Lays the rows out again; the plain grid sizes its name column itself.
        /// </summary>
        public void BestFit()
        {
            Refresh();
        }

        protected override void OnSelectedObjectsChanged(System.EventArgs e)
        {
            base.OnSelectedObjectsChanged(e);
            // The grid selects a row of the new object on its own, which the row event may not
            // report.
            FocusRow(SelectedGridItem);
        }

        protected override void OnSelectedGridItemChanged(SelectedGridItemChangedEventArgs e)
        {
            base.OnSelectedGridItemChanged(e);
            FocusRow(e.NewSelection);
        }

        private void FocusRow(GridItem item)
        {
            if (FocusedRowChanged != null)
            {
                FocusedRowChanged(this, new FocusedRowChangedEventArgs(item == null || item.PropertyDescriptor == null ? null : new BaseRow(item.PropertyDescriptor)));
            }
        }
    }
}
