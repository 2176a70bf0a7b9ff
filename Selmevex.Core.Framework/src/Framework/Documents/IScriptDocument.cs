using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A script (recipe): an ordered list of commands that can be run as a whole.
    /// </summary>
    public partial interface IScriptDocument : IDocument
    {
        /// <summary>
        /// Version of the application that wrote the script that was read.
        /// </summary>
        Version OriginalVersion { get; }

        int CommandCount { get; }

        bool IsEmpty { get; }

        /// <summary>
        /// Appends the command; bindings map its inputs to script variables and may be null.
        /// </summary>
        void AddCommand(ICommand command, IDictionary<string, string> bindings);

        void ClearCommands();

        /// <summary>
        /// Null when the script has no command of that name.
        /// </summary>
        ICommand FindFirstCommandWithName(string commandName);

        void RemoveAllCommandsWithName(string commandName);

        IList<ICommand> GetAllCommands();

        /// <summary>
        /// The action with that id in any command, or null.
        /// </summary>
        ICommandArgs GetCommandArgByActionId(int actionId);

        /// <summary>
        /// Runs every command in order. Commands look up other parts of the recipe through
        /// recipe, which may be a larger script than this one; null means this script.
        /// </summary>
        IScriptOutputArgs ExecuteScript(ProgressTracker progressTracker, IScriptDocument recipe);

        /// <summary>
        /// Replaces this script's commands with those of the source and then converts what the
        /// source held in older forms.
        /// </summary>
        void CopyFromAndFixUp(IScriptDocument source, bool onlyReadImportAndExport);
    }
}
