using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Sent by a command container before and after it runs one of its named commands.
    /// </summary>
    public class CommandExecuteEventArgs : EventArgs
    {
        public CommandExecuteEventArgs(string commandInstanceName, string commandName, bool backgroundExecution)
        {
            CommandInstanceName = commandInstanceName;
            CommandName = commandName;
            BackgroundExecution = backgroundExecution;
        }

        /// <summary>
        /// The name the command was added to the container under (e.g. "Trans_AddQuery").
        /// </summary>
        public string CommandInstanceName { get; }

        /// <summary>
        /// The command's own name (e.g. "AddQuery").
        /// </summary>
        public string CommandName { get; }

        /// <summary>
        /// True when the command prefers to run away from the user interface thread.
        /// </summary>
        public bool BackgroundExecution { get; }
    }
}
