/*
 * Shows a tab-separated text value in a grid and turns edits back into the same text. The setter
 * builds columns from the first line and rows from the others, and the getter joins the header
 * texts and filled rows with tabs and line breaks.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// Edits a tabular text attribute: lines of tab-separated cells, the first line holding the
    /// column headers, shown and edited in a grid.
    /// </summary>
    public class DataViewControl : UserControl, ISelmevexCustomAttributeEditor
    {
        private readonly DataGridView grid = new DataGridView();

        public DataViewControl()
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = true;
            grid.RowHeadersVisible = false;
            Controls.Add(grid);
            Size = new System.Drawing.Size(480, 320);
        }

        /// <summary>
        /// The text, rebuilt from the grid (headers, then the rows that hold anything).
        /// </summary>
        public object AttributeValue
        {
            get
            {
                // The blank new-row placeholder is skipped, and Convert.ToString turns an empty
                // cell into an empty string, so headers A,B with one row (1, empty) give "A\tB", a
                // line break, then "1\t".
                var lines = new[] { string.Join("\t", grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText)) }
                    .Concat(grid.Rows.Cast<DataGridViewRow>()
                        .Where(r => !r.IsNewRow)
                        .Select(r => string.Join("\t", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)))));
                // With no columns the value is an empty string, matching how the setter treats an
                // empty first line.
                return grid.Columns.Count == 0 ? string.Empty : string.Join(Environment.NewLine, lines);
            }
            set
            {
                grid.Rows.Clear();
                grid.Columns.Clear();
                // Both CRLF and LF line ends split; a null value becomes empty text and leaves the
                // grid empty.
                var lines = (Convert.ToString(value) ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                if (lines.Length == 0 || lines[0].Length == 0)
                {
                    return;
                }
                foreach (var header in lines[0].Split('\t'))
                {
                    grid.Columns.Add(header, header);
                }
                foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
                {
                    // Cells beyond the header count are dropped, so headers "A\tB" with the line
                    // "1\t2\t3" add the row (1, 2).
                    grid.Rows.Add(line.Split('\t').Take(grid.Columns.Count).Cast<object>().ToArray());
                }
            }
        }

        public bool IsReadOnly
        {
            get { return grid.ReadOnly; }
            set
            {
                grid.ReadOnly = value;
                // Read-only mode also removes the blank entry row, so the user cannot add rows.
                grid.AllowUserToAddRows = !value;
            }
        }
    }
}
