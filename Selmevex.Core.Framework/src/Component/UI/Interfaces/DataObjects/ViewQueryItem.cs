/*
 * Pairs one selected query with an opacity percentage for a view entry and announces changes to
 * either. The owning view model and the parent view are fixed at construction behind private
 * setters, so an item stays with the view it was created for.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>A view query used by a view, with the opacity it gives the occurrences it finds.</summary>
    public class ViewQueryItem : INotifyPropertyChanged
    {
        private AvailableViewQueryItem selectedQuery;
        /// <summary>
        /// Starts at 100; the setter enforces no 0 to 100 range, so values such as 150 or -5 are
        /// stored as given.
        /// </summary>
        private int opacityPercent = 100;

        public ViewQueryItem(ViewsViewModel viewModel, ViewItem parent)
        {
            ViewModel = viewModel;
            Parent = parent;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ViewsViewModel ViewModel { get; private set; }

        /// <summary>The view using the query.</summary>
        public ViewItem Parent { get; private set; }

        public AvailableViewQueryItem SelectedQuery
        {
            get { return selectedQuery; }
            set
            {
                selectedQuery = value;
                OnPropertyChanged();
            }
        }

        public int OpacityPercent
        {
            get { return opacityPercent; }
            set
            {
                opacityPercent = value;
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
