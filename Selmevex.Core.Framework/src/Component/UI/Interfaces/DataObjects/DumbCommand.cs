/*
 * Adapts a parameterless delegate to ICommand: Execute invokes it and ignores the parameter, and
 * CanExecute is true only when a delegate was given.
 */
using System;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>A button command that always runs its action (no parameter, always enabled).</summary>
    public class DumbCommand : System.Windows.Input.ICommand
    {
        private readonly Action action;

        public DumbCommand(Action action)
        {
            this.action = action;
        }

        /// <summary>
        /// Handlers are dropped; because the action field is readonly, CanExecute gives the same
        /// answer from construction on.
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
            action?.Invoke();
        }
    }
}
