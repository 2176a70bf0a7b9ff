namespace Selmevex.Core.Workstation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.DynamicObjectModel;

    /// <summary>
    /// The attribute inspectors of the transformation inspector's attributes tab, one tab per
    /// object type, with an apply button; docked in the inspector and held by <see cref="AttributeWindow"/>.
    /// </summary>
    public partial class AttributeInspectorControl : UserControl, IAttributeControlHost
    {
        public AttributeInspectorControl()
        {
            InitializeComponent();
        }

        /// <summary>Raised when another inspector comes to the front.</summary>
        public event EventHandler ActiveAttributeViewChanged;

        /// <summary>This control has no clear-all button.</summary>
        public bool SupportsClearAction => false;

        /// <summary>The inspector of the selected tab.</summary>
        public AttributeViewModel ActiveAttributeViewModel
        {
            get { return (InspectorTabs.SelectedItem as TabItem)?.DataContext as AttributeViewModel; }
            set { InspectorTabs.SelectedItem = Tabs().FirstOrDefault(t => t.DataContext == value); }
        }

        /// <summary>Adds a tab with the rows of the inspector.</summary>
        public void AddViewModel(AttributeViewModel viewModel)
        {
            var grid = new DataGrid { ItemsSource = viewModel.Rows, AutoGenerateColumns = true };
            // A typed value goes through the inspector, which marks the row and reports the edit.
            grid.CellEditEnding += (sender, e) =>
            {
                if (e.EditAction == DataGridEditAction.Commit && e.EditingElement is TextBox text && e.Row.Item is AttributeEditorRow row)
                {
                    viewModel.OnValueEdited(row.FieldName, text.Text);
                }
            };
            InspectorTabs.Items.Add(new TabItem { Header = viewModel.ObjectTypeDisplayName, DataContext = viewModel, Content = grid });
        }

        public IEnumerable<AttributeViewModel> GetViewModels()
        {
            return Tabs().Select(t => (AttributeViewModel)t.DataContext).ToList();
        }

        public IEnumerable<AttributeViewModel> GetVisibleViewModels()
        {
            return Tabs().Where(t => t.Visibility == Visibility.Visible).Select(t => (AttributeViewModel)t.DataContext).ToList();
        }

        /// <summary>Shows or hides the tab of the object type.</summary>
        public void HideShowView(Guid objectTypeId, bool isVisible)
        {
            foreach (var tab in Tabs().Where(t => ((AttributeViewModel)t.DataContext).ObjectTypeId == objectTypeId))
            {
                tab.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void BindApplyButton(System.Windows.Input.ICommand command)
        {
            ApplyButton.Command = command;
        }

        /// <summary>Shows the control and gives it the focus.</summary>
        public void GetUserInput()
        {
            Visibility = Visibility.Visible;
            Focus();
        }

        /// <summary>Hides the control.</summary>
        public void Close()
        {
            Visibility = Visibility.Collapsed;
        }

        private IEnumerable<TabItem> Tabs()
        {
            return InspectorTabs.Items.OfType<TabItem>();
        }

        private void InspectorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == InspectorTabs)
            {
                ActiveAttributeViewChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
