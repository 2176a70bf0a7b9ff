using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Result of running one command: success, message, the problems found per argument, and
    /// whether the rest of the recipe should be abandoned.
    /// </summary>
    public interface ICommandOutputArgs : IOutputArgs
    {
        /// <summary>
        /// Set when the recipe run must stop after this command.
        /// </summary>
        bool Abort { get; set; }

        IList<CommandArgumentProblems> ProblemArguments { get; }

        void AddProblem(CommandArgumentProblems problem);

        void AddProblems(IEnumerable<CommandArgumentProblems> problems);
    }
}
