using System;
using System.Runtime.Serialization;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Raised when a recipe has no command of the name an operation needs.
    /// </summary>
    [Serializable]
    public class CommandNotFoundInScriptException : CoreException
    {
        public CommandNotFoundInScriptException(string message)
            : base(message)
        {
        }

        protected CommandNotFoundInScriptException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
