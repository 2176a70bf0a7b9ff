// Stand-in for the vendor property grid (DevExpress.XtraVerticalGrid.PropertyGridControl): the
// plain Windows Forms property grid, raising the focused-row and cell-editor events over its grid
// items. The editor a row gets (CustomRecordCellEdit, DefaultEditors) is kept per row; the plain
// grid shows password properties masked on its own. Only the members 018 calls.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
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
        ShowAlways,
        ShowForFocusedRow,
        ShowOnlyInEditor
    }

    /// <summary>
    /// One row per property of the selected object(s).
    /// </summary>
    public class PropertyGridControl : PropertyGrid, ISupportInitialize
    {
        private readonly Dictionary<string, RepositoryItem> rowEditors = new Dictionary<string, RepositoryItem>();
        private BaseRow focusedRow;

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

        public BaseRow FocusedRow
        {
            get { return focusedRow; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        /// <summary>
        /// The descriptor of the property a row shows; null for a row without one.
        /// </summary>
        public PropertyDescriptor GetPropertyDescriptor(BaseRow row)
        {
            return row == null ? null : row.Descriptor;
        }

        /// <summary>
        /// The editor chosen for a field: the type's default editor unless CustomRecordCellEdit
        /// gave another.
        /// </summary>
        public RepositoryItem GetRowEdit(string fieldName)
        {
            RepositoryItem item;
            rowEditors.TryGetValue(fieldName ?? string.Empty, out item);
            return item;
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
            ChooseEditors();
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
            var old = focusedRow;
            focusedRow = item == null || item.PropertyDescriptor == null ? null : new BaseRow(item.PropertyDescriptor);
            if (FocusedRowChanged != null)
            {
                FocusedRowChanged(this, new FocusedRowChangedEventArgs(focusedRow, old));
            }
        }

        /// <summary>
        /// Asks CustomRecordCellEdit for each row's editor, starting from the type's default.
        /// </summary>
        private void ChooseEditors()
        {
            rowEditors.Clear();
            foreach (var descriptor in CollectDescriptors())
            {
                var defaultEditor = DefaultEditors.FirstOrDefault(d => d.EditingType == descriptor.PropertyType);
                var args = new GetCustomRowCellEditEventArgs(new BaseRow(descriptor), defaultEditor == null ? null : defaultEditor.Edit);
                if (CustomRecordCellEdit != null)
                {
                    CustomRecordCellEdit(this, args);
                }
                if (args.RepositoryItem != null)
                {
                    rowEditors[descriptor.Name] = args.RepositoryItem;
                }
            }
        }

        private IEnumerable<PropertyDescriptor> CollectDescriptors()
        {
            if (SelectedObject == null)
            {
                return Enumerable.Empty<PropertyDescriptor>();
            }
            return TypeDescriptor.GetProperties(SelectedObject, new System.Attribute[] { BrowsableAttribute.Yes }).Cast<PropertyDescriptor>();
        }
    }
}
