// Stand-in for the vendor's WPF docking events.
using System;

namespace DevExpress.Xpf.Docking.Base
{
    /// <summary>Stand-in: the item a dock manager closed.</summary>
    public class DockItemClosedEventArgs : EventArgs
    {
        public DockItemClosedEventArgs(BaseLayoutItem item)
        {
            Item = item;
        }

        public BaseLayoutItem Item { get; private set; }
    }

    public delegate void DockItemClosedEventHandler(object sender, DockItemClosedEventArgs e);
}
