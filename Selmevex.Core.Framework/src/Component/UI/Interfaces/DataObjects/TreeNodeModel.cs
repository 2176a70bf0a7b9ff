using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// One node of a tree list panel: its shown name and its child nodes. While the node is batch
    /// loading, changes to its children are not announced; the end of the batch announces them
    /// as one reset.
    /// </summary>
    public class TreeNodeModel : INotifyPropertyChanged, IDisposable
    {
        private string displayName;
        private bool isBatchLoading;

        public TreeNodeModel()
        {
            Children = new TreeNodeCollection();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TreeNodeCollection Children { get; }

        public string DisplayName
        {
            get { return displayName; }
            set
            {
                displayName = value;
                OnPropertyChanged();
            }
        }

        public bool IsBatchLoading
        {
            get { return isBatchLoading; }
            set
            {
                if (isBatchLoading == value)
                {
                    return;
                }
                isBatchLoading = value;
                Children.SetNotificationsSuspended(value);
                OnPropertyChanged();
            }
        }

        /// <summary>Disposes the child nodes and drops them.</summary>
        public virtual void Dispose()
        {
            Children.ClearWithDispose();
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
