// Stand-in for the vendor utility library's popup menus (DevExpress.Utils.Menu); only the members
// the tree control's column menu calls. The menu is shown as a plain context menu strip.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils.Menu
{
    /// <summary>
    /// One menu entry; Click runs when it is chosen.
    /// </summary>
    public class DXMenuItem
    {
        public DXMenuItem(string caption, EventHandler click)
        {
            Caption = caption;
            Click = click;
        }

        public string Caption { get; set; }

        public object Tag { get; set; }

        public Image Image { get; set; }

        public EventHandler Click { get; set; }

        /// <summary>
        /// The entry as a strip item; choosing it calls Click with this entry as sender.
        /// </summary>
        internal virtual ToolStripMenuItem ToStripItem()
        {
            var item = new ToolStripMenuItem(Caption, Image);
            item.Click += (s, e) =>
            {
                if (Click != null)
                {
                    Click(this, EventArgs.Empty);
                }
            };
            return item;
        }
    }

    /// <summary>
    /// A menu entry with a check mark.
    /// </summary>
    public class DXMenuCheckItem : DXMenuItem
    {
        public DXMenuCheckItem(string caption, bool check, Image image, EventHandler checkedChanged)
            : base(caption, checkedChanged)
        {
            Checked = check;
            Image = image;
        }

        public bool Checked { get; set; }

        internal override ToolStripMenuItem ToStripItem()
        {
            var item = base.ToStripItem();
            item.Checked = Checked;
            return item;
        }
    }

    /// <summary>
    /// A popup menu: a list of entries.
    /// </summary>
    public class DXPopupMenu
    {
        public DXPopupMenu()
        {
            Items = new List<DXMenuItem>();
        }

        public List<DXMenuItem> Items { get; private set; }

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
