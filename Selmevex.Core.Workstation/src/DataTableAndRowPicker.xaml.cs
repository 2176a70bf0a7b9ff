namespace Selmevex.Core.Workstation
{
    using System.Data;
    using System.Linq;
    using System.Windows;
    using Selmevex.Core.Framework.DynamicObjectModel;

    /// <summary>
    /// Lets the user pick the row of the work instruction table a sequence is bound to, or remove the binding.
    /// </summary>
    public partial class DataTableAndRowPicker : Window
    {
        public DataTableAndRowPicker()
        {
            InitializeComponent();
        }

        /// <summary>True when the user chose to remove the binding.</summary>
        public bool Remove { get; private set; }

        /// <summary>True when the user chose a row with OK.</summary>
        public bool CommitChanges { get; private set; }

        /// <summary>The chosen row, or null.</summary>
        public DataRow SelectedRow => (RowsGrid.SelectedItem as DataRowView)?.Row;

        /// <summary>Shows the rows of the table and selects the one the binding names.</summary>
        public void InitializeData(KeyCellBinding binding, DataTable table)
        {
            RowsGrid.ItemsSource = table?.DefaultView;
            if (table == null || binding == null || binding.IsEmpty || !table.Columns.Contains(binding.ColumnName))
            {
                return;
            }
            var key = binding.KeyValue?.ToString();
            var index = table.Rows.Cast<DataRow>().ToList().FindIndex(r => r[binding.ColumnName]?.ToString() == key);
            if (index >= 0)
            {
                RowsGrid.SelectedIndex = index;
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            Remove = true;
            DialogResult = true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            CommitChanges = SelectedRow != null;
            DialogResult = true;
        }
    }
}
