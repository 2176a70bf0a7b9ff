/*
 * Adapts a one-argument delegate to ICommand, handing the command parameter through unchanged;
 * CanExecute ignores the parameter and is true only when a delegate was given.
 */
using System;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>A command that always runs its action with the command parameter.</summary>
    public class DumbCommandWithParameter : System.Windows.Input.ICommand
    {
        private readonly Action<object> action;

        public DumbCommandWithParameter(Action<object> action)
        {
            this.action = action;
        }

        /// <summary>
        /// Subscriptions are discarded, since with a readonly action there is no change of
        /// CanExecute to announce.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return action != null;
        }

        public void Execute(object parameter)
        {
            action?.Invoke(parameter);
        }
    }
}
