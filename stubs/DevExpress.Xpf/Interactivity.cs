// Stand-in for the vendor's MVVM behaviours: a behaviour attached to one element.
using System.Windows;

namespace DevExpress.Mvvm.UI.Interactivity
{
    /// <summary>Stand-in: logic attached to an element of type T.</summary>
    public abstract class Behavior<T> : DependencyObject where T : DependencyObject
    {
        /// <summary>The element the behaviour is attached to.</summary>
        protected T AssociatedObject { get; private set; }

        protected virtual void OnAttached()
        {
        }
    }
}
