/*
 * Gives the views panel's view model and its WPF thread dispatcher.
 */
using System.Windows.Threading;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The views panel.</summary>
    public interface IViewsView
    {
        Dispatcher Dispatcher { get; }

        ViewsViewModel ViewModel { get; set; }
    }
}
