/*
 * Keeps the script's commands by unique name in the order they were added, a table of named
 * variables each with a recorded type, and one binding per settable public command property marked
 * with CoreCommandParameterAttribute. Values flow both ways through the bindings: setting a
 * variable pushes it into every bound input whose type accepts it, and after a command runs,
 * inputs it changed are pulled back into their variables, which pushes them on to other commands
 * and raises VariableSet. Variables set before a command is added reach it when it is added;
 * InitializeCommands pushes everything again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Logging.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The command container side of a script: named commands, named variables, and the bindings
    /// that carry a variable's value into every command input ([CoreCommandParameter]) bound to it.
    /// </summary>
    public partial class CoreScriptDocument
    {
        /// <summary>
        /// The variable that holds the IUserInputService commands ask the user through.
        /// </summary>
        public const string UserInputServiceVariable = "UserInputService";

        /// <summary>
        /// A list, so lookups by name run in insertion order; AddCommand keeps names unique,
        /// compared case-sensitively.
        /// </summary>
        private readonly List<KeyValuePair<string, ICommand>> namedCommands = new List<KeyValuePair<string, ICommand>>();
        private readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>();
        private readonly List<ParameterBinding> bindings = new List<ParameterBinding>();

        public event EventHandler<VariableSetEventArgs> VariableSet;

        public event EventHandler<CommandExecuteEventArgs> CommandExecuting;

        public event EventHandler<CommandExecuteEventArgs> CommandExecuted;

        public ICommand AddCommand(string commandInstanceName, ICommand command)
        {
            if (string.IsNullOrEmpty(commandInstanceName))
            {
                throw new ArgumentNullException(nameof(commandInstanceName));
            }
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            if (GetCommandInstance(commandInstanceName) != null)
            {
                throw new CoreException(string.Format(CultureInfo.InvariantCulture,
                    "A command named '{0}' is already in the container.", commandInstanceName));
            }

            command.InstanceName = commandInstanceName;
            namedCommands.Add(new KeyValuePair<string, ICommand>(commandInstanceName, command));

            // Only public properties carrying the attribute (also inherited) and having a public
            // setter get a binding; a property with a private setter is skipped.
            foreach (PropertyInfo property in command.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = property.GetCustomAttribute<CoreCommandParameterAttribute>(true);
                if (attribute == null || property.GetSetMethod() == null)
                {
                    continue;
                }

                var binding = new ParameterBinding(command, property, attribute.ParameterName ?? property.Name,
                    attribute.DefaultVariableNames, attribute.IsOptional);
                bindings.Add(binding);
                // An input bound to several variables receives each one that is set, in list
                // order, so the last acceptable one wins; e.g. names A and B, both set, leave B's
                // value.
                foreach (string variableName in binding.VariableNames)
                {
                    Push(binding, variableName);
                }
            }

            return command;
        }

        public ICommand GetCommandInstance(string commandInstanceName)
        {
            // A missing name yields the default pair, whose Value is null.
            return namedCommands.FirstOrDefault(c => c.Key == commandInstanceName).Value;
        }

        public object GetVariable(string variableName)
        {
            Variable variable;
            // An unset variable and one set to null both give null.
            return variables.TryGetValue(variableName, out variable) ? variable.Value : null;
        }

        public void SetVariable(string variableName, object value)
        {
            // A null value keeps the type recorded earlier for the variable, or object when there
            // is none; e.g. a variable that held a string stays typed string after being set to
            // null.
            Type type = value != null ? value.GetType() : (variables.ContainsKey(variableName) ? variables[variableName].Type : typeof(object));
            SetVariable(variableName, type, value);
        }

        public void SetVariable<T>(string variableName, T value)
        {
            // Records the declared type T rather than the value's runtime type.
            SetVariable(variableName, typeof(T), value);
        }

        public void ForceVariableRefresh(string variableName)
        {
            foreach (ParameterBinding binding in bindings.Where(b => b.VariableNames.Contains(variableName)).ToList())
            {
                Push(binding, variableName);
            }
        }

        public void OverrideBinding(ICommand command, string parameterName, string variableName)
        {
            // Bindings are found by the command's identity and the parameter name, which is the
            // attribute's ParameterName or else the property name.
            ParameterBinding binding = bindings.FirstOrDefault(b => ReferenceEquals(b.Command, command) && b.ParameterName == parameterName);
            if (binding == null)
            {
                throw new CoreException(string.Format(CultureInfo.InvariantCulture,
                    "Command '{0}' has no input named '{1}'.", command?.CommandName, parameterName));
            }

            // The binding's default names are replaced by this one variable; if it is not set, the
            // input keeps its current value.
            binding.VariableNames.Clear();
            binding.VariableNames.Add(variableName);
            Push(binding, variableName);
        }

        public void InitializeCommands()
        {
            foreach (ParameterBinding binding in bindings.ToList())
            {
                foreach (string variableName in binding.VariableNames.ToList())
                {
                    Push(binding, variableName);
                }
            }
        }

        public bool ExecuteCommand(string commandInstanceName, object commandParameter = null)
        {
            ICommand command = GetCommandInstance(commandInstanceName);
            if (command == null)
            {
                throw new CoreException(string.Format(CultureInfo.InvariantCulture,
                    "The container has no command named '{0}'.", commandInstanceName));
            }
            return Run(commandInstanceName, command, commandParameter);
        }

        public bool ExecuteCommand(ICommand command, object commandParameter)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            // A command not in the container runs under its own InstanceName; bindings exist only
            // for added commands, so nothing is pulled back after it.
            string name = namedCommands.FirstOrDefault(c => ReferenceEquals(c.Value, command)).Key ?? command.InstanceName;
            return Run(name, command, commandParameter);
        }

        /// <summary>
        /// Runs an interactive command between CommandExecuting and CommandExecuted. A command that
        /// cannot execute is left alone. An error is shown to the user when there is a user input
        /// service, and passed on otherwise.
        /// </summary>
        private bool Run(string commandInstanceName, ICommand command, object commandParameter)
        {
            var coreCommand = command as CoreCommand;
            // Anything other than a CoreCommand, or a command that cannot execute, returns false
            // before any event is raised.
            if (coreCommand == null || !command.CanExecute)
            {
                return false;
            }

            // Null when the variable is unset or holds something else; then errors are not caught
            // below.
            var userInputService = GetVariable(UserInputServiceVariable) as IUserInputService;
            var args = new CommandExecuteEventArgs(commandInstanceName, command.CommandName, IsBackground(coreCommand.PreferredExecutionMode));
            // Raised outside the try: if a handler throws, the command does not run and
            // CommandExecuted is not raised.
            CommandExecuting?.Invoke(this, args);
            try
            {
                bool executed = coreCommand.Execute(userInputService, new ProgressTracker(), commandParameter);
                // Inputs are pulled back after every run that does not throw, even when Execute
                // returns false.
                Pull(command);
                return executed;
            }
            catch (Exception e) when (userInputService != null)
            {
                // The log gets the full exception text, the user only its message.
                LoggingDocument.LogError(string.Format(CultureInfo.InvariantCulture, "Command '{0}' failed: {1}", commandInstanceName, e));
                userInputService.ShowErrorMessage(e.Message);
                return false;
            }
            finally
            {
                CommandExecuted?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Only the listed modes count as background; any other value reports false.
        /// </summary>
        private static bool IsBackground(ExecutionType mode)
        {
            switch (mode)
            {
                case ExecutionType.Thread:
                case ExecutionType.OffThread:
                case ExecutionType.BackgroundWorkerThread:
                case ExecutionType.MultiThreaded:
                case ExecutionType.Asynchronous:
                case ExecutionType.TaskBasedAsync:
                    return true;
                default:
                    return false;
            }
        }

        private void SetVariable(string variableName, Type type, object value)
        {
            if (string.IsNullOrEmpty(variableName))
            {
                throw new ArgumentNullException(nameof(variableName));
            }

            // The variable is replaced even when its value is unchanged; inputs are pushed before
            // VariableSet is raised, so handlers see the commands already updated.
            variables[variableName] = new Variable(type, value);
            ForceVariableRefresh(variableName);
            VariableSet?.Invoke(this, new VariableSetEventArgs(variableName));
        }

        /// <summary>
        /// Gives the input the variable's value when the variable is set and the value fits the
        /// input; a null goes only to inputs that can hold it and are not optional.
        /// </summary>
        private void Push(ParameterBinding binding, string variableName)
        {
            Variable variable;
            // An unset variable leaves the input as it is.
            if (!variables.TryGetValue(variableName, out variable))
            {
                return;
            }

            Type propertyType = binding.Property.PropertyType;
            object value = variable.Value;
            if (value == null)
            {
                // A null is withheld from optional inputs and from non-nullable value types: an
                // int input keeps its value, while an int? or reference input that is not optional
                // receives null.
                if (binding.IsOptional || (propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null))
                {
                    return;
                }
            }
            else if (!propertyType.IsInstanceOfType(value))
            {
                // The value's runtime type must fit the property type; e.g. a string reaches an
                // object input, but a boxed int does not reach a long input.
                return;
            }

            binding.Property.SetValue(binding.Command, value);
            // Recorded so Pull can later tell whether the command changed the input.
            binding.Pushed = true;
            binding.PushedValue = value;
        }

        /// <summary>
        /// Carries back what the command changed in its inputs (IsProjectSaved,
        /// CurrentProjectFileName, the opened Recipe...) to the variables they are bound to, so the
        /// window and the other commands see it.
        /// </summary>
        private void Pull(ICommand command)
        {
            // Only this command's bindings that have received a value and have a public getter are
            // compared.
            foreach (ParameterBinding binding in bindings.Where(b => ReferenceEquals(b.Command, command) && b.Pushed && b.Property.GetGetMethod() != null).ToList())
            {
                object value = binding.Property.GetValue(command);
                // object.Equals compares by value where the type overrides Equals, otherwise by
                // reference.
                if (!Equals(value, binding.PushedValue))
                {
                    // Only variables that already exist are written back, keeping their recorded
                    // type; each SetVariable then pushes the value to every input bound to that
                    // variable and raises VariableSet.
                    foreach (string variableName in binding.VariableNames.Where(variables.ContainsKey).ToList())
                    {
                        SetVariable(variableName, variables[variableName].Type, value);
                    }
                }
            }
        }

        private sealed class Variable
        {
            public Variable(Type type, object value)
            {
                Type = type;
                Value = value;
            }

            public Type Type { get; }

            public object Value { get; }
        }

        private sealed class ParameterBinding
        {
            public ParameterBinding(ICommand command, PropertyInfo property, string parameterName, IEnumerable<string> variableNames, bool isOptional)
            {
                Command = command;
                Property = property;
                ParameterName = parameterName;
                // Copied, so OverrideBinding can clear the list without touching the attribute's
                // names.
                VariableNames = variableNames.ToList();
                IsOptional = isOptional;
            }

            public ICommand Command { get; }

            public PropertyInfo Property { get; }

            public string ParameterName { get; }

            public List<string> VariableNames { get; }

            public bool IsOptional { get; }

            /// <summary>
            /// Set by the first push and never reset; PushedValue holds the last value pushed.
            /// </summary>
            public bool Pushed { get; set; }

            public object PushedValue { get; set; }
        }
    }
}
