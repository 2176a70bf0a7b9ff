// Stand-in for the vendor's WPF bar items: plain WPF buttons and menu items with the members the
// main window sets (Content, Command, IsChecked, IsVisible, Items).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DevExpress.Xpf.Bars
{
    /// <summary>Stand-in: a bar button; IsVisible can be set, as on the vendor's bar items.</summary>
    public class BarButtonItem : Button
    {
        /// <summary>Shows or collapses the button.</summary>
        public new bool IsVisible
        {
            get { return Visibility == Visibility.Visible; }
            set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }
    }

    /// <summary>Stand-in: a bar button with a checked state.</summary>
    public class BarCheckItem : ToggleButton
    {
    }

    /// <summary>Stand-in: a bar menu holding other bar items.</summary>
    public class BarSubItem : MenuItem
    {
    }
}
