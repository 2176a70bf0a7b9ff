/*
 * Holds one view's state for binding: its id, its name, its default, dirty and context flags, its
 * parent panel model and a list of query items. The name and each flag raise PropertyChanged when
 * set, so a bound list updates. The id and the parent are fixed at construction.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>A named view of the views panel with its view queries.</summary>
    public class ViewItem : INotifyPropertyChanged
    {
        private string viewName;
        private bool isDefault;
        private bool isDirty;
        private bool isContextItem;

        /// <summary>
        /// The constructor fills the fields directly, so no PropertyChanged is raised for the
        /// starting values, and the query list starts empty.
        /// </summary>
        public ViewItem(ViewId viewId, string viewName, bool isDefault, bool isDirty, ViewsViewModel parent)
        {
            ViewId = viewId;
            this.viewName = viewName;
            this.isDefault = isDefault;
            this.isDirty = isDirty;
            Parent = parent;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ViewId ViewId { get; private set; }

        public ViewsViewModel Parent { get; private set; }

        public BindingList<ViewQueryItem> QueryList { get; } = new BindingList<ViewQueryItem>();

        public string ViewName
        {
            get { return viewName; }
            set
            {
                viewName = value;
                // The event is raised on every set, even when the value is unchanged.
                OnPropertyChanged();
            }
        }

        public bool IsDefault
        {
            get { return isDefault; }
            set
            {
                isDefault = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The view shown has changes not captured into it.</summary>
        public bool IsDirty
        {
            get { return isDirty; }
            set
            {
                isDirty = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The item is the one a context menu was opened on.</summary>
        public bool IsContextItem
        {
            get { return isContextItem; }
            set
            {
                isContextItem = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, e.g. "IsDirty" from that setter;
        /// with no subscribers nothing is raised.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
