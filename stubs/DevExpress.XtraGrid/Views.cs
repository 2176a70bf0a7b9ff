// Stand-in for the vendor grid's views (DevExpress.XtraGrid.Views.Base, .Grid, .Grid.ViewInfo):
// the grid view lays its columns into its grid control's data grid view and raises the cell
// events over it. Only the members the attribute editor calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;

namespace DevExpress.XtraGrid.Views.Base
{
    public enum ShowButtonModeEnum
    {
        Default,
        ShowAlways
    }

    /// <summary>
    /// A way of showing a grid control's data.
    /// </summary>
    public class BaseView : Component, ISupportInitialize
    {
        public string Name { get; set; }

        public GridControl GridControl { get; set; }

        public string PaintStyleName { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>
    /// Carries no data here. The vendor arguments tell the handler which row and column changed and
    /// the new value, through RowHandle, Column and Value.
    /// </summary>
    public class CellValueChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Lets a handler set the colours of one cell before it is painted.
    /// </summary>
    public class RowCellCustomDrawEventArgs : EventArgs
    {
        public RowCellCustomDrawEventArgs(int rowHandle, AppearanceObject appearance)
        {
            RowHandle = rowHandle;
            Appearance = appearance;
        }

        public int RowHandle { get; private set; }

        public AppearanceObject Appearance { get; private set; }
    }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public delegate void RowCellCustomDrawEventHandler(object sender, RowCellCustomDrawEventArgs e);
}

namespace DevExpress.XtraGrid.Views.Grid.ViewInfo
{
    public enum GridHitTest
    {
        None,
        Column,
        Row
    }

    /// <summary>
    /// What lies under a point of the grid.
    /// </summary>
    public class GridHitInfo
    {
        public GridHitTest HitTest { get; internal set; }

        public int RowHandle { get; internal set; }
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public enum DrawFocusRectStyle
    {
        None
    }

    public class GridOptionsCustomization
    {
        public bool AllowColumnMoving { get; set; }

        public bool AllowFilter { get; set; }

        public bool AllowGroup { get; set; }
    }

    public class GridOptionsMenu
    {
        public bool EnableColumnMenu { get; set; }

        public bool EnableFooterMenu { get; set; }

        public bool EnableGroupPanelMenu { get; set; }
    }

    public class GridOptionsView
    {
        public bool ShowGroupPanel { get; set; }

        public bool ShowIndicator { get; set; }

        public ShowButtonModeEnum ShowButtonMode { get; set; }
    }

    /// <summary>
    /// Lets a handler give one cell another editor.
    /// </summary>
    public class CustomRowCellEditEventArgs : EventArgs
    {
        public CustomRowCellEditEventArgs(int rowHandle, GridColumn column, RepositoryItem repositoryItem)
        {
            RowHandle = rowHandle;
            Column = column;
            RepositoryItem = repositoryItem;
        }

        public int RowHandle { get; private set; }

        public GridColumn Column { get; private set; }

        public RepositoryItem RepositoryItem { get; set; }
    }

    public delegate void CustomRowCellEditEventHandler(object sender, CustomRowCellEditEventArgs e);

    /// <summary>
    /// Rows and columns: one row per record, one grid column per column. A row handle is the
    /// record's index in the data source.
    /// </summary>
    public class GridView : BaseView
    {
        private DataGridView grid;

        public event CustomRowCellEditEventHandler CustomRowCellEdit;
        /// <summary>
        /// Raised from GridCellFormatting, not while painting, and only the back and fore colours a
        /// handler leaves on Appearance are used. The vendor event is raised while the cell is
        /// painted, and its arguments also give the graphics, bounds, column and cell value.
        /// </summary>
        public event RowCellCustomDrawEventHandler CustomDrawCell;
        public event CellValueChangedEventHandler CellValueChanged;
        public event MouseEventHandler MouseMove;

        public GridView()
        {
            Columns = new GridColumnCollection();
            Appearance = new ViewAppearances();
            OptionsCustomization = new GridOptionsCustomization();
            OptionsMenu = new GridOptionsMenu();
            OptionsView = new GridOptionsView();
        }

        public GridColumnCollection Columns { get; private set; }

        public ViewAppearances Appearance { get; private set; }

        public GridOptionsCustomization OptionsCustomization { get; private set; }

        public GridOptionsMenu OptionsMenu { get; private set; }

        public GridOptionsView OptionsView { get; private set; }

        public DrawFocusRectStyle FocusRectStyle { get; set; }

        public int ColumnPanelRowHeight { get; set; }

        /// <summary>
        /// The focused row; -1 when the grid has none.
        /// </summary>
        public int FocusedRowHandle
        {
            // With no current cell this stub gives -1. The vendor view gives
            // GridControl.InvalidRowHandle when it is empty, and there -1 is a group row's handle
            // rather than "no row".
            get { return grid == null || grid.CurrentCell == null ? -1 : grid.CurrentCell.RowIndex; }
            set
            {
                if (grid != null && value >= 0 && value < grid.Rows.Count)
                {
                    int column = grid.CurrentCell == null ? 0 : grid.CurrentCell.ColumnIndex;
                    if (column < grid.Columns.Count)
                    {
                        grid.CurrentCell = grid.Rows[value].Cells[column];
                    }
                }
            }
        }

        public void SelectRow(int rowHandle)
        {
            if (grid != null && rowHandle >= 0 && rowHandle < grid.Rows.Count)
            {
                grid.Rows[rowHandle].Selected = true;
            }
        }

        public void Invalidate()
        {
            if (grid != null)
            {
                grid.Invalidate();
            }
        }

        /// <summary>
        /// Writes the value being edited to the record.
        /// </summary>
        public void PostEditor()
        {
            if (grid != null && grid.IsCurrentCellDirty)
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// The record of a row; null for a handle outside the data.
        /// </summary>
        public object GetRow(int rowHandle)
        {
            if (grid == null || rowHandle < 0 || rowHandle >= grid.Rows.Count)
            {
                return null;
            }
            return grid.Rows[rowHandle].DataBoundItem;
        }

        public GridHitInfo CalcHitInfo(Point point)
        {
            var info = new GridHitInfo { HitTest = GridHitTest.None, RowHandle = -1 };
            if (grid == null)
            {
                return info;
            }
            var hit = grid.HitTest(point.X, point.Y);
            // A data cell and a row header both come out as Row. The vendor hit info tells them
            // apart as RowCell and RowIndicator, and it has many more kinds of hit.
            if (hit.Type == DataGridViewHitTestType.Cell || hit.Type == DataGridViewHitTestType.RowHeader)
            {
                info.HitTest = GridHitTest.Row;
                info.RowHandle = hit.RowIndex;
            }
            else if (hit.Type == DataGridViewHitTestType.ColumnHeader)
            {
                info.HitTest = GridHitTest.Column;
            }
            return info;
        }

        /// <summary>
        /// Lays the columns into the grid control's data grid view and hooks its events.
        /// </summary>
        internal void Attach(DataGridView dataGridView)
        {
            grid = dataGridView;
            grid.AutoGenerateColumns = false;
            grid.RowHeadersVisible = OptionsView.ShowIndicator;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToOrderColumns = OptionsCustomization.AllowColumnMoving;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = Color.White;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            if (ColumnPanelRowHeight > 0)
            {
                grid.ColumnHeadersHeight = ColumnPanelRowHeight;
            }
            grid.ColumnHeadersDefaultCellStyle.WrapMode = Appearance.HeaderPanel.TextOptions.WordWrap == WordWrap.Wrap ? DataGridViewTriState.True : DataGridViewTriState.False;
            grid.CellFormatting += GridCellFormatting;
            grid.CellBeginEdit += GridCellBeginEdit;
            grid.CellPainting += GridCellPainting;
            grid.CurrentCellDirtyStateChanged += GridCurrentCellDirtyStateChanged;
            grid.CellValueChanged += GridCellValueChanged;
            grid.MouseMove += (s, e) =>
            {
                if (MouseMove != null)
                {
                    MouseMove(this, e);
                }
            };
            BuildColumns();
        }

        /// <summary>
        /// The data grid view's columns are rebuilt from Columns; captions read at this time.
        /// </summary>
        internal void BuildColumns()
        {
            if (grid == null)
            {
                return;
            }
            grid.Columns.Clear();
            // Columns are laid out only here, when EndInit attaches the view; later changes to
            // Columns, Visible, VisibleIndex or Width do not show, and only Caption follows on.
            // The vendor view updates the grid on each such change.
            foreach (var column in Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex))
            {
                DataGridViewColumn gridColumn = column.ColumnEdit is RepositoryItemCheckEdit
                    ? new DataGridViewCheckBoxColumn()
                    : new DataGridViewTextBoxColumn();
                gridColumn.Name = column.Name ?? column.FieldName;
                gridColumn.HeaderText = column.Caption;
                gridColumn.DataPropertyName = column.FieldName;
                gridColumn.Width = column.Width;
                gridColumn.ReadOnly = column.OptionsColumn.ReadOnly || !column.OptionsColumn.AllowEdit;
                gridColumn.Tag = column;
                column.Header = gridColumn;
                gridColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                grid.Columns.Add(gridColumn);
            }
        }

        private GridColumn ColumnAt(int index)
        {
            return index >= 0 && index < grid.Columns.Count ? grid.Columns[index].Tag as GridColumn : null;
        }

        /// <summary>
        /// The editor a cell gets: the column's, unless CustomRowCellEdit swaps it.
        /// </summary>
        private RepositoryItem GetCellEditor(int rowIndex, GridColumn column)
        {
            var args = new CustomRowCellEditEventArgs(rowIndex, column, column.ColumnEdit);
            if (CustomRowCellEdit != null)
            {
                CustomRowCellEdit(this, args);
            }
            return args.RepositoryItem;
        }

        private static bool IsBareEditor(RepositoryItem item)
        {
            return item != null && item.GetType() == typeof(RepositoryItem);
        }

        private void GridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var column = ColumnAt(e.ColumnIndex);
            if (column == null || e.RowIndex < 0)
            {
                return;
            }
            var appearance = new AppearanceObject { BackColor = e.CellStyle.BackColor, ForeColor = e.CellStyle.ForeColor };
            if (CustomDrawCell != null)
            {
                CustomDrawCell(this, new RowCellCustomDrawEventArgs(e.RowIndex, appearance));
            }
            e.CellStyle.BackColor = appearance.BackColor;
            e.CellStyle.ForeColor = appearance.ForeColor;
            var focused = Appearance.FocusedCell;
            e.CellStyle.SelectionBackColor = focused.Options.UseBackColor ? focused.BackColor : e.CellStyle.SelectionBackColor;
            e.CellStyle.SelectionForeColor = focused.Options.UseForeColor ? focused.ForeColor : e.CellStyle.SelectionForeColor;
        }

        /// <summary>
        /// A cell whose editor is a bare repository item paints only its background.
        /// </summary>
        private void GridCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            var column = ColumnAt(e.ColumnIndex);
            if (column == null || e.RowIndex < 0 || !IsBareEditor(GetCellEditor(e.RowIndex, column)))
            {
                return;
            }
            e.PaintBackground(e.CellBounds, false);
            e.Handled = true;
        }

        private void GridCellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            var column = ColumnAt(e.ColumnIndex);
            if (column != null && IsBareEditor(GetCellEditor(e.RowIndex, column)))
            {
                e.Cancel = true;
            }
        }

        private void GridCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            var column = grid.CurrentCell == null ? null : ColumnAt(grid.CurrentCell.ColumnIndex);
            if (column != null && column.ColumnEdit != null && grid.IsCurrentCellDirty)
            {
                column.ColumnEdit.RaiseEditValueChanged(grid);
            }
        }

        private void GridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            var column = ColumnAt(e.ColumnIndex);
            if (column != null && e.RowIndex >= 0 && CellValueChanged != null)
            {
                CellValueChanged(this, new CellValueChangedEventArgs());
            }
        }
    }
}
