using System;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A script used as a command container: named commands whose inputs are bound to named
    /// variables, run one at a time by name.
    /// </summary>
    public partial interface IScriptDocument
    {
        event EventHandler<VariableSetEventArgs> VariableSet;

        event EventHandler<CommandExecuteEventArgs> CommandExecuting;

        event EventHandler<CommandExecuteEventArgs> CommandExecuted;

        /// <summary>
        /// Adds the command under the instance name, binds its inputs to their default variables
        /// and returns it.
        /// </summary>
        ICommand AddCommand(string commandInstanceName, ICommand command);

        /// <summary>
        /// The command added under that name, or null.
        /// </summary>
        ICommand GetCommandInstance(string commandInstanceName);

        /// <summary>
        /// The value of the variable, or null when it was never set.
        /// </summary>
        object GetVariable(string variableName);

        /// <summary>
        /// Sets the variable and passes the value to every command input bound to it.
        /// </summary>
        void SetVariable(string variableName, object value);

        /// <summary>
        /// As SetVariable, keeping T as the variable's type (so a null value has a type).
        /// </summary>
        void SetVariable<T>(string variableName, T value);

        /// <summary>
        /// Passes the variable's value again to every input bound to it.
        /// </summary>
        void ForceVariableRefresh(string variableName);

        /// <summary>
        /// Binds one input of the command to another variable.
        /// </summary>
        void OverrideBinding(ICommand command, string parameterName, string variableName);

        /// <summary>
        /// Passes every variable's value to the inputs bound to it.
        /// </summary>
        void InitializeCommands();

        /// <summary>
        /// Runs the named command when it can execute; true when it did its work.
        /// </summary>
        bool ExecuteCommand(string commandInstanceName, object commandParameter = null);

        bool ExecuteCommand(ICommand command, object commandParameter = null);
    }
}
