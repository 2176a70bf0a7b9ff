namespace Selmevex.Core.Workstation
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Selmevex.Core.Component.UI.Implementation.CommonControls;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Workstation.Interfaces;

    /// <summary>
    /// The transformation inspector: one tab per recipe command it edits (query, reorganize,
    /// attributes, simplify, process and inspection planning). The selected tab is the active
    /// command; the tab controllers fill the tabs through their view models.
    /// </summary>
    public partial class TransformationInspectorView : UserControl, ITransformationInspectorView
    {
        public TransformationInspectorView()
        {
            InitializeComponent();
        }

        /// <summary>Raised when another tab, and so another command, comes to the front.</summary>
        public event EventHandler<EventArgs> ActiveCommandChanged;

        /// <summary>The query panel of the query tab.</summary>
        public IFindView QueryView => QueryControl;

        /// <summary>
        /// The recipe command name of the selected tab; setting a name selects its tab, a name
        /// of no tab leaves the selection as it is.
        /// </summary>
        public string ActiveCommandName
        {
            get { return (InspectorTabs.SelectedItem as TabItem)?.Tag as string; }
            set
            {
                TabItem tab = InspectorTabs.Items.OfType<TabItem>().FirstOrDefault(t => (string)t.Tag == value);
                if (tab != null)
                {
                    InspectorTabs.SelectedItem = tab;
                }
            }
        }

        public bool ReorganizeToolVisible
        {
            set { ReorganizePanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool TessellationToolVisible
        {
            set { SimplifyPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool AttributesToolVisible
        {
            set { AttributeInspector.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool IsInspectionPlanningTabVisible
        {
            set { InspectionPlanningTab.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public ReorganizeToolViewModel ReorganizeToolViewModel
        {
            get { return ReorganizePanel.DataContext as ReorganizeToolViewModel; }
            set { ReorganizePanel.DataContext = value; }
        }

        public SimplifyToolViewModel SimplifyToolViewModel
        {
            get { return SimplifyPanel.DataContext as SimplifyToolViewModel; }
            set { SimplifyPanel.DataContext = value; }
        }

        public ProcessPlanningViewModel ProcessPlanningViewModel
        {
            set { ProcessPlanningPanel.DataContext = value; }
        }

        public InspectionPlanningViewModel InspectionPlanningViewModel
        {
            get { return InspectionPlanningPanel.DataContext as InspectionPlanningViewModel; }
            set { InspectionPlanningPanel.DataContext = value; }
        }

        /// <summary>The inspection planning panel lives on this view's thread.</summary>
        public Dispatcher InspectionPlanningDispatcher => InspectionPlanningPanel.Dispatcher;

        public IAttributeControlHost AttributeControl => AttributeInspector;

        /// <summary>
        /// Enables or disables every tab but process planning, where animations are played.
        /// </summary>
        public void EnableNonAnimationTabs(bool enable)
        {
            foreach (TabItem tab in InspectorTabs.Items.OfType<TabItem>().Where(t => t != ProcessPlanningTab))
            {
                tab.IsEnabled = enable;
            }
        }

        private void InspectorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of lists inside the tabs bubble up here too.
            if (e.OriginalSource == InspectorTabs)
            {
                ActiveCommandChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
