using System;
using System.ComponentModel;
using System.Windows.Threading;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// Wrapper class to convert a core command into a wpf command
    /// </summary>
    public class CoreCommandWrapper : System.Windows.Input.ICommand
    {
        private readonly IScriptDocument commandContainer;
        private readonly ICommand wrappedCommand;
        private readonly Dispatcher dispatcher;
        private readonly Action preExecuteAction;

        public Action PostExecuteAction { get; set; }

        /// <summary>
        /// Event that fires when the command's CanExecute may have changed
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Create a wpf command that wraps a core command
        /// </summary>
        public CoreCommandWrapper(IScriptDocument commandContainer, ICommand wrappedCommand, Dispatcher dispatcher, Action preExecuteAction = null)
        {
            this.commandContainer = commandContainer;
            this.wrappedCommand = wrappedCommand;
            this.dispatcher = dispatcher;
            this.preExecuteAction = preExecuteAction;
            // Only changes to the "CanExecute" property are forwarded. Other property changes on
            // the wrapped command are ignored.
            wrappedCommand.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "CanExecute" && CanExecuteChanged != null)
                {
                    // Raise directly when there is no dispatcher or we are already on its thread.
                    // Otherwise queue the raise, because WPF command sources must be updated on
                    // the dispatcher's thread.
                    if (this.dispatcher == null || this.dispatcher.CheckAccess())
                    {
                        CanExecuteChanged(this, new EventArgs());
                    }
                    else
                    {
                        // The raise is queued without waiting, so it fires after this handler
                        // returns.
                        this.dispatcher.BeginInvoke(new Action(NotifyCanExecuteChanged));
                    }
                }
            };
        }

        /// <summary>
        /// Execute the wrapped command
        /// </summary>
        public void Execute(object parameter)
        {
            // The pre-action runs before the command executes. If ExecuteCommand throws,
            // PostExecuteAction does not run.
            preExecuteAction?.Invoke();
            // The WPF parameter is ignored, and the command always runs with null arguments.
            commandContainer.ExecuteCommand(wrappedCommand, null);
            PostExecuteAction?.Invoke();
        }

        /// <summary>
        /// Return the CanExecute state of the wrapped command
        /// </summary>
        public bool CanExecute(object parameter)
        {
            // The parameter is ignored. The state comes only from the wrapped command.
            return wrappedCommand.CanExecute;
        }

        private void NotifyCanExecuteChanged()
        {
            CanExecuteChanged(this, new EventArgs());
        }
    }
}
