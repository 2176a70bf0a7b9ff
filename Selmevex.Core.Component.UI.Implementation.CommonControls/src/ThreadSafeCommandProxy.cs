using System.ComponentModel;
using System.Windows.Forms;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// Data-binding source for a control bound to a command: CanExecute and the texts of the
    /// command, with its change notices passed on through the control's thread, since commands may
    /// change state on a worker thread.
    /// </summary>
    public class ThreadSafeCommandProxy : INotifyPropertyChanged
    {
        private readonly Control control;
        private readonly ICommand command;

        public event PropertyChangedEventHandler PropertyChanged;

        public ThreadSafeCommandProxy(Control control, ICommand command)
        {
            this.control = control;
            this.command = command;
            command.PropertyChanged += CommandPropertyChanged;
        }

        public bool CanExecute
        {
            get { return command.CanExecute; }
        }

        /// <summary>
        /// The command's menu text; its action name when it has none of its own.
        /// </summary>
        public string DisplayText
        {
            get
            {
                var coreCommand = command as CoreCommand;
                return coreCommand != null && coreCommand.DisplayText != null ? coreCommand.DisplayText : command.UserFriendlyActionName;
            }
        }

        /// <summary>
        /// The command's tool tip; empty when it has none.
        /// </summary>
        public string DetailedDisplayText
        {
            get
            {
                var coreCommand = command as CoreCommand;
                return coreCommand != null && coreCommand.DetailedDisplayText != null ? coreCommand.DetailedDisplayText : string.Empty;
            }
        }

        /// <summary>
        /// A change made off the control's thread is raised on it; before the control has a window
        /// the change is raised at once.
        /// </summary>
        private void CommandPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (control != null && control.IsHandleCreated && control.InvokeRequired)
            {
                control.BeginInvoke(new PropertyChangedEventHandler(Raise), sender, e);
                return;
            }
            Raise(sender, e);
        }

        private void Raise(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }
}
