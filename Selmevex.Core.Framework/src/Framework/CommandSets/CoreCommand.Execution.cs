using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// The interactive side of a command, as the workstation runs it from a command container:
    /// ask the user (OnPreExecute), do the work (OnExecute), then bring the user interface up to
    /// date (OnPostExecute). Inputs arrive through properties marked [CoreCommandParameter].
    /// </summary>
    public abstract partial class CoreCommand
    {
        /// <summary>
        /// How the command would like to be run; by default in order, on the caller's thread.
        /// </summary>
        public virtual ExecutionType PreferredExecutionMode
        {
            get { return ExecutionType.Sequential; }
        }

        /// <summary>
        /// Runs the three steps; the work and the follow-up are skipped when the first step says
        /// no. True when the work was done.
        /// </summary>
        public bool Execute(IUserInputService userInputService, ProgressTracker progressTracker, object commandParameter)
        {
            UserInputService = userInputService ?? UserInputService;
            if (!OnPreExecute(userInputService, commandParameter))
            {
                return false;
            }

            OnExecute(progressTracker ?? new ProgressTracker(), commandParameter);
            OnPostExecute(userInputService);
            return true;
        }

        /// <summary>
        /// Asks the user what the command needs; false stops the command.
        /// </summary>
        protected virtual bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            return true;
        }

        protected virtual void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
        }

        protected virtual void OnPostExecute(IUserInputService userInputService)
        {
        }
    }
}
