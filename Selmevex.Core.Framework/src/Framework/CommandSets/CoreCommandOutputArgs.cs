using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Result of running one command. A new instance reports failure until Success is set;
    /// SucceededArgs gives a fresh successful one that the command may then mark as failed.
    /// </summary>
    public class CoreCommandOutputArgs : CoreOutputArgs, ICommandOutputArgs
    {
        private readonly List<CommandArgumentProblems> problemArguments = new List<CommandArgumentProblems>();

        /// <summary>
        /// A new successful result on every call, so callers can change it freely.
        /// </summary>
        public static CoreCommandOutputArgs SucceededArgs
        {
            get { return new CoreCommandOutputArgs { Success = true }; }
        }

        public bool Abort { get; set; }

        public IList<CommandArgumentProblems> ProblemArguments
        {
            get { return problemArguments.AsReadOnly(); }
        }

        public void AddProblem(CommandArgumentProblems problem)
        {
            problemArguments.Add(problem);
        }

        public void AddProblems(IEnumerable<CommandArgumentProblems> problems)
        {
            problemArguments.AddRange(problems);
        }
    }
}
