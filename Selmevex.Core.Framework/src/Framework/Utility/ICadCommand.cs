using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A recipe command that works on a CAD model.
    /// </summary>
    public interface ICadCommand : ICommand
    {
        ECadCommandType CadCommandType { get; }

        /// <summary>
        /// Adds the action, replacing an existing action it matches.
        /// </summary>
        ICommandOutputArgs AppendAction(ICommandArgs action);

        /// <summary>
        /// Adds the action without looking for a matching one.
        /// </summary>
        void AddCommandArgsToList(ICommandArgs args);

        ICommandArgs FindMatchingAutomationEntry(ICommandArgs inSearchArg);

        void FixFingerprintEntityIds(ICadProduct cadProduct);

        void AddMissingFingerprintInformation(ICadProduct cadProduct);

        /// <summary>
        /// Repairs the actions a run reported as repairable warnings.
        /// </summary>
        void RepairWarnings(IList<CommandArgumentProblems> problemArguments, ICadDocument cadDocument, ICadScriptDocument recipe);
    }
}
