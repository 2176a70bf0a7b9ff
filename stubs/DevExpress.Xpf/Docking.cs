// Stand-in for the vendor's WPF docking: a layout manager over plain panels. Closing a panel
// collapses it and lists it in ClosedPanels; the saved layout is the vendor's layout XML shape
// (one item per panel: TypeName, Name, Visibility, ParentCollectionName "$ClosedPanels" when
// closed), and restoring reads those three values back for the panels of the same Name.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;
using DevExpress.Xpf.Docking.Base;

namespace DevExpress.Xpf.Docking
{
    /// <summary>Stand-in: an item of a dock layout.</summary>
    public class BaseLayoutItem : ContentControl
    {
        public object Caption { get; set; }

        public bool AllowHide { get; set; } = true;

        public bool AllowContextMenu { get; set; } = true;

        public bool IsActive { get; set; }
    }

    /// <summary>Stand-in: a dockable panel.</summary>
    public class LayoutPanel : BaseLayoutItem
    {
    }

    /// <summary>Stand-in: a group stacking its panels.</summary>
    public class LayoutGroup : StackPanel
    {
    }

    /// <summary>Stand-in: closes and restores the manager's panels.</summary>
    public class DockController
    {
        private readonly DockLayoutManager manager;

        public DockController(DockLayoutManager manager)
        {
            this.manager = manager;
        }

        /// <summary>Collapses the item, lists it as closed and raises DockItemClosed.</summary>
        public void Close(BaseLayoutItem item)
        {
            if (item is LayoutPanel panel && !manager.ClosedPanels.Contains(panel))
            {
                manager.ClosedPanels.Add(panel);
            }

            item.Visibility = Visibility.Collapsed;
            manager.RaiseDockItemClosed(item);
        }

        /// <summary>Takes a closed panel back into the layout.</summary>
        public void Restore(BaseLayoutItem item)
        {
            if (item is LayoutPanel panel)
            {
                manager.ClosedPanels.Remove(panel);
            }

            item.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Stand-in: hosts the layout and saves and restores the panels' state.</summary>
    public class DockLayoutManager : ContentControl
    {
        public DockLayoutManager()
        {
            DockController = new DockController(this);
        }

        public event DockItemClosedEventHandler DockItemClosed;

        public ObservableCollection<LayoutPanel> ClosedPanels { get; } = new ObservableCollection<LayoutPanel>();

        public DockController DockController { get; private set; }

        internal void RaiseDockItemClosed(BaseLayoutItem item)
        {
            DockItemClosed?.Invoke(this, new DockItemClosedEventArgs(item));
        }

        /// <summary>The panels under the manager's content.</summary>
        private IEnumerable<LayoutPanel> GetPanels()
        {
            var panels = new List<LayoutPanel>();
            Collect(Content as DependencyObject, panels);
            return panels;
        }

        private static void Collect(DependencyObject node, List<LayoutPanel> panels)
        {
            if (node == null)
            {
                return;
            }

            if (node is LayoutPanel panel)
            {
                panels.Add(panel);
            }

            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            {
                Collect(child, panels);
            }
        }

        /// <summary>Writes one item per panel; the stream is left open.</summary>
        public void SaveLayoutToStream(Stream stream)
        {
            var items = new XElement("property", new XAttribute("name", "Items"), new XAttribute("iskey", "true"));
            int index = 0;
            foreach (var panel in GetPanels())
            {
                bool closed = ClosedPanels.Contains(panel);
                items.Add(new XElement("property", new XAttribute("name", "Item" + ++index), new XAttribute("isnull", "true"), new XAttribute("iskey", "true"),
                    Property("TypeName", "LayoutPanel"),
                    closed ? Property("ParentCollectionName", "$ClosedPanels") : new XElement("property", new XAttribute("name", "ParentCollectionName"), new XAttribute("isnull", "true")),
                    Property("Name", panel.Name),
                    Property("Visibility", panel.Visibility.ToString()),
                    Property("Caption", Convert.ToString(panel.Caption))));
            }

            items.Add(new XAttribute("value", index));
            var document = new XElement("XtraSerializer", new XAttribute("version", "1.0"), new XAttribute("application", "DockLayoutManager"),
                new XElement("property", new XAttribute("name", "$DockLayoutManager"), new XAttribute("iskey", "true"), new XAttribute("value", "DockLayoutManager"), items));
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { CloseOutput = false, Indent = true }))
            {
                document.WriteTo(writer);
            }
        }

        /// <summary>Sets the visibility and closed state of each stored panel that the layout holds by name.</summary>
        public void RestoreLayoutFromStream(Stream stream)
        {
            var panels = GetPanels().ToDictionary(p => p.Name);
            var document = XDocument.Load(stream);
            foreach (var item in document.Descendants("property").Where(p => Value(p, "TypeName") == "LayoutPanel"))
            {
                LayoutPanel panel;
                if (!panels.TryGetValue(Value(item, "Name") ?? "", out panel))
                {
                    continue;
                }

                Visibility visibility;
                if (Enum.TryParse(Value(item, "Visibility"), out visibility))
                {
                    panel.Visibility = visibility;
                }

                if (Value(item, "ParentCollectionName") == "$ClosedPanels")
                {
                    if (!ClosedPanels.Contains(panel))
                    {
                        ClosedPanels.Add(panel);
                    }

                    panel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ClosedPanels.Remove(panel);
                }
            }
        }

        private static XElement Property(string name, string value)
        {
            return new XElement("property", new XAttribute("name", name), value);
        }

        private static string Value(XElement item, string name)
        {
            var property = item.Elements("property").FirstOrDefault(p => (string)p.Attribute("name") == name);
            return property == null || (string)property.Attribute("isnull") == "true" ? null : property.Value;
        }
    }
}
