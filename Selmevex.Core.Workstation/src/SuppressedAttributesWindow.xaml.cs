namespace Selmevex.Core.Workstation
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using Selmevex.Core.Framework.Utility;

    /// <summary>
    /// The dialog in which the user ticks the imported attributes to suppress, one tab per object type.
    /// </summary>
    public partial class SuppressedAttributesWindow : Window, ISuppressAttributesView
    {
        public SuppressedAttributesWindow()
        {
            InitializeComponent();
        }

        /// <summary>Adds a tab listing the attributes with a tick box bound to IsSuppressed.</summary>
        public void AddCategory(string categoryName, BindingList<AttributeSuppressionItem> items)
        {
            var list = new ItemsControl { ItemsSource = items };
            var template = new DataTemplate();
            var box = new FrameworkElementFactory(typeof(CheckBox));
            box.SetBinding(ContentControl.ContentProperty, new Binding(nameof(AttributeSuppressionItem.AttributeName)));
            box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(AttributeSuppressionItem.IsSuppressed)) { Mode = BindingMode.TwoWay });
            template.VisualTree = box;
            list.ItemTemplate = template;
            CategoryTabs.Items.Add(new TabItem { Header = categoryName, Content = new ScrollViewer { Content = list } });
        }

        /// <summary>Shows the dialog; true when the user pressed OK.</summary>
        public bool CommitChanges => ShowDialog() == true;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
