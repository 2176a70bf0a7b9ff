// Stand-in for the vendor grid's columns (DevExpress.XtraGrid.Columns); only the members the
// attribute editor's designer code sets.
using System.Collections.Generic;
using DevExpress.Data;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraGrid.Columns
{
    public class OptionsColumn
    {
        public OptionsColumn()
        {
            AllowEdit = true;
        }

        public bool AllowEdit { get; set; }

        public bool ReadOnly { get; set; }
    }

    /// <summary>
    /// One grid column: the data field it shows, its caption, editor and place.
    /// </summary>
    public class GridColumn
    {
        public GridColumn()
        {
            OptionsColumn = new OptionsColumn();
            VisibleIndex = -1;
            Width = 75;
        }

        public string Name { get; set; }

        private string caption;

        /// <summary>
        /// Follows on to the header already laid out, so captions set after set-up show.
        /// </summary>
        public string Caption
        {
            get { return caption; }
            set
            {
                caption = value;
                if (Header != null)
                {
                    Header.HeaderText = value;
                }
            }
        }

        internal System.Windows.Forms.DataGridViewColumn Header { get; set; }

        public string FieldName { get; set; }

        public RepositoryItem ColumnEdit { get; set; }

        public UnboundColumnType UnboundType { get; set; }

        public bool Visible { get; set; }

        public int VisibleIndex { get; set; }

        public int Width { get; set; }

        public OptionsColumn OptionsColumn { get; private set; }
    }

    public class GridColumnCollection : List<GridColumn>
    {
    }
}
