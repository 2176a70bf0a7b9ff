using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The views panel: the named views of the product, the view queries they can use and the commands its controller plugs in.
    /// </summary>
    public class ViewsViewModel : INotifyPropertyChanged
    {
        public BindingList<AvailableViewQueryItem> AvailableViewQueries { get; } = new BindingList<AvailableViewQueryItem>();

        public BindingList<ViewItem> ViewItems { get; } = new BindingList<ViewItem>();

        private ViewItem selectedItem;

        public ViewItem SelectedItem
        {
            get { return selectedItem; }
            set
            {
                selectedItem = value;
                OnPropertyChanged();
            }
        }

        private bool updating;

        public bool Updating
        {
            get { return updating; }
            set
            {
                updating = value;
                OnPropertyChanged();
            }
        }

        public Action<object> ClickedSelected { get; set; }

        public Action<ViewItem, ViewItem> Reorder { get; set; }

        public Action Update { get; set; }

        public System.Windows.Input.ICommand AddCommand { get; set; }

        public System.Windows.Input.ICommand CaptureCommand { get; set; }

        public System.Windows.Input.ICommand DeleteCommand { get; set; }

        public System.Windows.Input.ICommand SetAsDefaultCommand { get; set; }

        public System.Windows.Input.ICommand RenameCommand { get; set; }

        public System.Windows.Input.ICommand GoToCameraPositionCommand { get; set; }

        public System.Windows.Input.ICommand SelectPlacedOccurrencesCommand { get; set; }

        public System.Windows.Input.ICommand SelectHiddenOccurrencesCommand { get; set; }

        public System.Windows.Input.ICommand ResetViewCommand { get; set; }

        public System.Windows.Input.ICommand ShowNumericCameraEditorCommand { get; set; }

        public System.Windows.Input.ICommand Edit3DViewCommand { get; set; }

        public System.Windows.Input.ICommand AddQueryToViewCommand { get; set; }

        public System.Windows.Input.ICommand RemoveQueryFromViewCommand { get; set; }

        private ICoreRenderer renderView;

        public ICoreRenderer RenderView
        {
            get { return renderView; }
            set
            {
                renderView = value;
                OnPropertyChanged();
            }
        }

        public ViewsViewModel()
        {
            InvokeRenameViewCommand = new DumbCommandWithParameter(item => RenameViewRequested?.Invoke(this, item as ViewItem));
        }

        /// <summary>Asks the view to open a view item's name for editing.</summary>
        public event EventHandler<ViewItem> RenameViewRequested;

        /// <summary>Opens the item's name for editing (through RenameViewRequested).</summary>
        public System.Windows.Input.ICommand InvokeRenameViewCommand { get; private set; }

        /// <summary>Removes the items that were added for a context menu only.</summary>
        public Action CleanupContextItemsAction { get; set; }

        /// <summary>True while one of the panel's commands runs.</summary>
        public bool CommandExecuting
        {
            get { return Updating; }
        }

        /// <summary>The document was replaced: the old views and their selection are dropped.</summary>
        public void OnDocumentReplaced(object sender, EventArgs e)
        {
            SelectedItem = null;
            ViewItems.Clear();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
