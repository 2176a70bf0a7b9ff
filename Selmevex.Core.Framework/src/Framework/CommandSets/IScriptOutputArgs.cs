using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Result of running a whole recipe: overall success and the result of every command that
    /// failed or reported problems.
    /// </summary>
    public interface IScriptOutputArgs : IOutputArgs
    {
        IList<ICommandOutputArgs> Errors { get; }

        /// <summary>
        /// Records a command's result; a failed result also fails the recipe.
        /// </summary>
        void AddError(ICommandOutputArgs commandOutput);

        /// <summary>
        /// Records a repairable problem of one action found outside a command's run.
        /// </summary>
        void AddProblem(string problemMessage, ICommandArgs args, string targetName);
    }
}
