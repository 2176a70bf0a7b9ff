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
        /// Records a repairable warning of the action as the problem of a successful command
        /// output, so the recipe keeps its Success and a repair can drop the action.
        /// </summary>
        public void AddProblem(string problemMessage, ICommandArgs args, string targetName)
        {
            var commandOutput = CoreCommandOutputArgs.SucceededArgs;
            commandOutput.AddProblem(new CommandArgumentProblems(args.ActionId, args.CommandName, targetName, ECommandErrorClassification.PROBLEM_ERROR, problemMessage));
            AddError(commandOutput);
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
