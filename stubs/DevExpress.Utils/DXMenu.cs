// Stand-in for the vendor utility library's popup menus (DevExpress.Utils.Menu); only the members
// the tree control's column menu calls. The menu is shown as a plain context menu strip.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils.Menu
{
    /// <summary>
    /// A menu entry with a check mark; the handler runs, with this entry as sender, when it is chosen.
    /// </summary>
    public class DXMenuCheckItem
    {
        private readonly string caption;
        private readonly bool check;
        private readonly Image image;
        private readonly EventHandler checkedChanged;

        public DXMenuCheckItem(string caption, bool check, Image image, EventHandler checkedChanged)
        {
            this.caption = caption;
            this.check = check;
            this.image = image;
            this.checkedChanged = checkedChanged;
        }

        public object Tag { get; set; }

        internal ToolStripMenuItem ToStripItem()
        {
            var item = new ToolStripMenuItem(caption, image) { Checked = check };
            item.Click += (s, e) => checkedChanged?.Invoke(this, EventArgs.Empty);
            return item;
        }
    }

    /// <summary>
    /// A popup menu: a list of entries.
    /// </summary>
    public class DXPopupMenu
    {
        public List<DXMenuCheckItem> Items { get; } = new List<DXMenuCheckItem>();

        /// <summary>
        /// Shows the entries at a point of the given control.
        /// </summary>
        public void Show(Control control, Point point)
        {
            var strip = new ContextMenuStrip();
            foreach (var item in Items)
            {
                strip.Items.Add(item.ToStripItem());
            }
            strip.Show(control, point);
        }
    }
}
