using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Result of running a recipe. SucceededArgs and FailedArgs give fresh instances.
    /// </summary>
    public class CoreScriptOutputArgs : CoreOutputArgs, IScriptOutputArgs
    {
        private readonly List<ICommandOutputArgs> errors = new List<ICommandOutputArgs>();

        public static CoreScriptOutputArgs SucceededArgs
        {
            get { return new CoreScriptOutputArgs { Success = true }; }
        }

        public static CoreScriptOutputArgs FailedArgs
        {
            get { return new CoreScriptOutputArgs { Success = false }; }
        }

        public IList<ICommandOutputArgs> Errors
        {
            get { return errors.AsReadOnly(); }
        }

        /// <summary>
        /// A failed command also fails the recipe and adds its message as a line of the recipe's
        /// message; a successful one that only reported problems leaves Success as it is.
        /// </summary>
        public void AddError(ICommandOutputArgs commandOutput)
        {
            errors.Add(commandOutput);
            if (!commandOutput.Success)
            {
                Success = false;
                if (!string.IsNullOrEmpty(commandOutput.ErrorMessage))
                {
                    ErrorMessage = string.IsNullOrEmpty(ErrorMessage)
                        ? commandOutput.ErrorMessage
                        : ErrorMessage + Environment.NewLine + commandOutput.ErrorMessage;
                }
            }
        }

        /// <summary>
        /// Sets the message and returns this instance.
        /// </summary>
        public CoreScriptOutputArgs WithMessage(string errorMessage)
        {
            ErrorMessage = errorMessage;
            return this;
        }
    }
}
