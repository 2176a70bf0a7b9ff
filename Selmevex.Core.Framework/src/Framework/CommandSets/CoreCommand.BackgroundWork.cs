using System;
using System.Threading.Tasks;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.CommandSets
{
    public abstract partial class CoreCommand
    {
        /// <summary>The service the command asks the user through (the one it last ran with, or one its owner set).</summary>
        protected IUserInputService UserInputService { get; set; }

        /// <summary>
        /// Runs the work off the calling thread and waits for it. A failure is shown to the user
        /// and returned in errorMessage (null when the work succeeded); the exception itself is
        /// returned (null when the work succeeded).
        /// </summary>
        public static Exception ExecuteInBackgroundThread(Action<ProgressTracker> work, IUserInputService userInputService, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                Task.Run(() => work(new ProgressTracker())).GetAwaiter().GetResult();
                return null;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                userInputService?.ShowErrorMessage(e.Message);
                return e;
            }
        }
    }
}
