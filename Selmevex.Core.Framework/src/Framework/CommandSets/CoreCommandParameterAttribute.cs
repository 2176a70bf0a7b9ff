using System;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Marks a property of a workstation command as one of its inputs: the command container
    /// sets it from the named container variable whenever that variable is set.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class CoreCommandParameterAttribute : Attribute
    {
        /// <summary>
        /// An input bound to one variable.
        /// </summary>
        /// <param name="parameterName">Name of the input, used to override its binding.</param>
        /// <param name="defaultVariableName">Container variable the input is bound to.</param>
        public CoreCommandParameterAttribute(string parameterName, string defaultVariableName)
            : this(parameterName, defaultVariableName, false)
        {
        }

        /// <summary>
        /// An input bound to one variable; an optional input keeps its value while the variable
        /// holds nothing.
        /// </summary>
        public CoreCommandParameterAttribute(string parameterName, string defaultVariableName, bool isOptional)
        {
            ParameterName = parameterName;
            DefaultVariableNames = new[] { defaultVariableName };
            IsOptional = isOptional;
        }

        /// <summary>
        /// An input, named after its property, fed by several variables: the one set last wins.
        /// </summary>
        public CoreCommandParameterAttribute(string[] defaultVariableNames)
        {
            DefaultVariableNames = defaultVariableNames ?? new string[0];
        }

        /// <summary>
        /// Name of the input; null means the property's name.
        /// </summary>
        public string ParameterName { get; }

        public string[] DefaultVariableNames { get; }

        /// <summary>
        /// True when a variable holding null leaves the input as it was.
        /// </summary>
        public bool IsOptional { get; }
    }
}
