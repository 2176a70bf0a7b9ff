// Stand-in for the vendor vertical grid's rows and events (DevExpress.XtraVerticalGrid.Rows,
// .Events); only the members the property grid control of Selmevex.Core.Component.UI.Implementation.CommonControls calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraVerticalGrid.Rows;

namespace DevExpress.XtraVerticalGrid.Rows
{
    /// <summary>
    /// The data field a row shows.
    /// </summary>
    public class RowProperties
    {
        public RowProperties(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; private set; }
    }

    /// <summary>
    /// One row of the grid: one property of the selected object.
    /// </summary>
    public class BaseRow
    {
        public BaseRow(PropertyDescriptor descriptor)
        {
            Descriptor = descriptor;
            Properties = new RowProperties(descriptor.Name);
        }

        internal PropertyDescriptor Descriptor { get; private set; }

        public RowProperties Properties { get; private set; }
    }

    /// <summary>
    /// The editor the grid gives every row of a value type.
    /// </summary>
    public class DefaultEditor
    {
        public DefaultEditor(Type editingType, RepositoryItem edit)
        {
        }
    }

    public class DefaultEditors : List<DefaultEditor>
    {
    }
}

namespace DevExpress.XtraVerticalGrid.Events
{
    public class FocusedRowChangedEventArgs : EventArgs
    {
        public FocusedRowChangedEventArgs(BaseRow row)
        {
            Row = row;
        }

        public BaseRow Row { get; private set; }
    }

    /// <summary>
    /// Lets a handler give a row's cell another editor.
    /// </summary>
    public class GetCustomRowCellEditEventArgs : EventArgs
    {
        public BaseRow Row { get; private set; }

        public RepositoryItem RepositoryItem { get; set; }
    }

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public delegate void GetCustomRowCellEditEventHandler(object sender, GetCustomRowCellEditEventArgs e);
}
