/*
 * Holds the state the workspace panel binds to: the import and export item lists and two
 * permission flags. A controller supplies the behavior by assigning the item callbacks and
 * commands, which stay null until then. The class implements INotifyPropertyChanged itself rather
 * than through a base view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The workspace panel: the import and export items of the recipe and the item actions and commands its controller plugs in.
    /// </summary>
    public class WorkspaceViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// These are get-only, so bindings keep the same instances, and changes to the items
        /// surface through BindingList's ListChanged events.
        /// </summary>
        public BindingList<WorkspaceItem> Exports { get; } = new BindingList<WorkspaceItem>();

        public BindingList<WorkspaceItem> Imports { get; } = new BindingList<WorkspaceItem>();

        public Action<WorkspaceItem> EditSettings { get; set; }

        public Action<WorkspaceItem> RemoveItem { get; set; }

        public Action<WorkspaceItem> OpenItem { get; set; }

        public Action<WorkspaceItem> RefreshItem { get; set; }

        /// <summary>
        /// Takes a WorkspaceSubItem, unlike the other callbacks, which take a whole WorkspaceItem.
        /// </summary>
        public Action<WorkspaceSubItem> SubItemClicked { get; set; }

        public Action<WorkspaceItem> Browse { get; set; }

        public Action<WorkspaceItem> EditImportedAttributes { get; set; }

        public Action<WorkspaceItem> ChangeToAbsolutePath { get; set; }

        public Action<WorkspaceItem> ChangeToRelativePath { get; set; }

        public Action<WorkspaceItem> ContextMenuOpened { get; set; }

        public System.Windows.Input.ICommand CopyAttributeNameCommand { get; set; }

        public System.Windows.Input.ICommand CopyMarkupForPdfCommand { get; set; }

        public System.Windows.Input.ICommand CopyMarkupForExcelCommand { get; set; }

        public System.Windows.Input.ICommand ShowWorkspaceAttributesCommand { get; set; }


        /// <summary>
        /// Unlike the edit flags of the queries panel, both flags here start true, so editing
        /// settings and removing items are allowed until the controller turns them off.
        /// </summary>
        private bool canEditSettings = true;

        public bool CanEditSettings
        {
            get { return canEditSettings; }
            set
            {
                canEditSettings = value;
                OnPropertyChanged();
            }
        }

        private bool canRemoveItems = true;

        public bool CanRemoveItems
        {
            get { return canRemoveItems; }
            set
            {
                canRemoveItems = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, and with no subscribers the
        /// null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
