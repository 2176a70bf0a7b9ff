using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Sent by a command container after one of its variables was set.
    /// </summary>
    public class VariableSetEventArgs : EventArgs
    {
        public VariableSetEventArgs(string variableName)
        {
            VariableName = variableName;
        }

        public string VariableName { get; }
    }
}
