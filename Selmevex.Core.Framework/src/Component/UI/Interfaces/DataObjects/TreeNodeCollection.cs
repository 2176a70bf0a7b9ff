using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The child nodes of a <see cref="TreeNodeModel"/>. Announcements can be suspended while a
    /// tree is rebuilt; resuming announces one reset.
    /// </summary>
    public class TreeNodeCollection : ObservableCollection<TreeNodeModel>
    {
        private bool notificationsSuspended;

        /// <summary>Disposes every node and then removes them all.</summary>
        public void ClearWithDispose()
        {
            foreach (var node in this.ToList())
            {
                node.Dispose();
            }
            Clear();
        }

        internal void SetNotificationsSuspended(bool suspended)
        {
            notificationsSuspended = suspended;
            if (!suspended)
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!notificationsSuspended)
            {
                base.OnCollectionChanged(e);
            }
        }
    }
}
