/*
 * Keeps an ordered, lock-guarded list of commands with their bindings and raises DocumentModified
 * after its own add, remove, clear and copy methods, and whenever a listed command reports that
 * its CommandArgsList changed. The nested list subscribes the document to each command's
 * PropertyChanged as the command goes in, and unsubscribes it on removal, replacement or clear.
 * That way the tracking also holds for changes made through CommandList. The mutating methods hold
 * sync only for the list change and raise the event afterwards. The queries and ExecuteScript work
 * on a snapshot taken under the lock, so commands run without it held.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Logging.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A script of commands run in list order. Adding or removing commands, and any change to a
    /// listed command's actions, raises DocumentModified.
    /// </summary>
    public partial class CoreScriptDocument : IScriptDocument
    {
        /// <summary>
        /// Guards the command list; derived classes lock it when they change the list themselves.
        /// </summary>
        protected readonly object sync = new object();

        /// <summary>
        /// Handed out as CommandList, so additions made through the IList pass through the same
        /// subscription hooks, though only this class's own methods take sync.
        /// </summary>
        private readonly CommandContainerList commandList;

        public CoreScriptDocument()
        {
            // Passing this lets the list attach this document's OnCommandPropertyChanged to every
            // command inserted into it.
            commandList = new CommandContainerList(this);
        }

        public event EventHandler<EventArgs> DocumentModified;

        /// <summary>
        /// The commands with their bindings, in execution order.
        /// </summary>
        public IList<ScriptCommandContainer> CommandList
        {
            get { return commandList; }
        }

        public Version OriginalVersion { get; set; }

        /// <summary>
        /// Passed to every command run; when false, commands may skip the full error check.
        /// </summary>
        public bool RefreshErrorChecking { get; set; } = true;

        public int CommandCount
        {
            get
            {
                lock (sync)
                {
                    return commandList.Count;
                }
            }
        }

        public bool IsEmpty
        {
            get { return CommandCount == 0; }
        }

        public void AddCommand(ICommand command, IDictionary<string, string> bindings)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            lock (sync)
            {
                commandList.Add(new ScriptCommandContainer(command, bindings));
            }
            // Raised after the lock is released, so the event handlers do not run while sync is
            // held.
            DocModifyNotification();
        }

        public void ClearCommands()
        {
            lock (sync)
            {
                commandList.Clear();
            }
            DocModifyNotification();
        }

        public ICommand FindFirstCommandWithName(string commandName)
        {
            lock (sync)
            {
                // Returns the first match in list order, or null when no command has that name;
                // string equality is ordinal, so case matters.
                return commandList.Select(c => c.Command).FirstOrDefault(c => c.CommandName == commandName);
            }
        }

        public void RemoveAllCommandsWithName(string commandName)
        {
            bool removed = false;
            lock (sync)
            {
                // Walks backwards so RemoveAt does not shift indices still to be visited; for
                // names A, B, B, i=2 removes B, i=1 removes B, and i=0 keeps A.
                for (int i = commandList.Count - 1; i >= 0; i--)
                {
                    if (commandList[i].Command.CommandName == commandName)
                    {
                        commandList.RemoveAt(i);
                        removed = true;
                    }
                }
            }

            // No event is raised when nothing matched.
            if (removed)
            {
                DocModifyNotification();
            }
        }

        /// <summary>
        /// A snapshot of the commands in list order.
        /// </summary>
        public IList<ICommand> GetAllCommands()
        {
            lock (sync)
            {
                return commandList.Select(c => c.Command).ToList();
            }
        }

        public ICommandArgs GetCommandArgByActionId(int actionId)
        {
            // GetAllCommands returns a snapshot, so each command is asked without the lock held;
            // the first non-null answer in list order wins.
            foreach (ICommand command in GetAllCommands())
            {
                ICommandArgs args = command.GetCommandArgByActionId(actionId);
                if (args != null)
                {
                    return args;
                }
            }
            return null;
        }

        /// <summary>
        /// Every command runs once with a snapshot of its actions, even a command with none. A
        /// command that fails or reports problems is recorded in the result; one that asks to
        /// abort stops the run. An exception from a command is recorded as that command's failure.
        /// </summary>
        public virtual IScriptOutputArgs ExecuteScript(ProgressTracker progressTracker, IScriptDocument recipe)
        {
            // A null tracker is replaced so the loop below can report progress unconditionally.
            progressTracker = progressTracker ?? new ProgressTracker();
            // Commands receive the given recipe as their context, or this document when none is
            // given.
            IScriptDocument context = recipe ?? this;
            var result = CoreScriptOutputArgs.SucceededArgs;

            ScriptCommandContainer[] containers;
            lock (sync)
            {
                // Commands added or removed while the script runs do not affect this run.
                containers = commandList.ToArray();
            }

            // Each command gets its own subtracker and counts as one finished item.
            progressTracker.Init(containers.Length);
            foreach (var container in containers)
            {
                ICommand command = container.Command;
                progressTracker.SetStatus(command.UserFriendlyActionName);

                ICommandOutputArgs output = RunCommand(command, context, progressTracker.CreateSubtracker());
                // A command is recorded when it fails, aborts, or succeeds with problems; for
                // example, Success true with one problem argument is recorded and the run goes on.
                if (!output.Success || output.Abort || output.ProblemArguments.Count > 0)
                {
                    result.AddError(output);
                }

                // Counted before the abort check, so an aborting command still counts as finished.
                progressTracker.FinishedItem();
                if (output.Abort)
                {
                    break;
                }
            }

            return result;
        }

        public void CopyFromAndFixUp(IScriptDocument source, bool onlyReadImportAndExport)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // The commands are taken over, not copied; the source is expected to be discarded.
            List<ScriptCommandContainer> containers = source is CoreScriptDocument coreSource
                ? coreSource.CommandList.ToList()
                : source.GetAllCommands().Select(c => new ScriptCommandContainer(c, c.DefaultBindings)).ToList();

            lock (sync)
            {
                // Clear unhooks the old commands from this document, and each Add below hooks the
                // new one through CommandContainerList.
                commandList.Clear();
                foreach (var container in containers)
                {
                    commandList.Add(new ScriptCommandContainer(container.Command, container.Bindings));
                }
            }
            OriginalVersion = source.OriginalVersion;

            // Runs after the list and version are in place and before the event, so observers see
            // the converted state.
            PostCopyFrom(onlyReadImportAndExport);
            DocModifyNotification();
        }

        /// <summary>
        /// Called after CopyFromAndFixUp has taken over the source's commands, so derived scripts
        /// can convert what older scripts held.
        /// </summary>
        protected virtual void PostCopyFrom(bool onlyReadImportAndExport)
        {
        }

        protected void DocModifyNotification()
        {
            DocumentModified?.Invoke(this, EventArgs.Empty);
        }

        private ICommandOutputArgs RunCommand(ICommand command, IScriptDocument recipe, ProgressTracker progressTracker)
        {
            try
            {
                // The command receives a fresh array of its current actions.
                ICommandOutputArgs output = command.ExecuteCommand(recipe, command.CommandArgsList.ToArray(), progressTracker, RefreshErrorChecking);
                // A null result becomes a failure, so ExecuteScript can always read Success, Abort
                // and ProblemArguments.
                return output ?? FailedOutput(command, "The command returned no result.");
            }
            catch (Exception e)
            {
                // Formatting the exception writes its full text to the log, while the returned
                // output carries only its message.
                LoggingDocument.LogError(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Command '{0}' failed: {1}", command.CommandName, e));
                return FailedOutput(command, e.Message);
            }
        }

        private static ICommandOutputArgs FailedOutput(ICommand command, string message)
        {
            var output = new CoreCommandOutputArgs
            {
                Success = false,
                ErrorMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: {1}", command.CommandName, message)
            };
            // The single COMMAND_ERROR problem repeats the message, so the failure appears in
            // ProblemArguments as well as ErrorMessage.
            output.AddProblem(new CommandArgumentProblems(-1, command.CommandName, string.Empty, ECommandErrorClassification.COMMAND_ERROR, message));
            return output;
        }

        private void OnCommandPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other property of a command are ignored.
            if (e.PropertyName == nameof(ICommand.CommandArgsList))
            {
                DocModifyNotification();
            }
        }

        /// <summary>
        /// The command list; it follows the action changes of the commands it holds, whichever
        /// way they were put in.
        /// </summary>
        private sealed class CommandContainerList : Collection<ScriptCommandContainer>
        {
            private readonly CoreScriptDocument owner;

            public CommandContainerList(CoreScriptDocument owner)
            {
                this.owner = owner;
            }

            protected override void InsertItem(int index, ScriptCommandContainer item)
            {
                // A null item is rejected before insertion, and the subscription is made only
                // after the base insert succeeds.
                base.InsertItem(index, item ?? throw new ArgumentNullException(nameof(item)));
                item.Command.PropertyChanged += owner.OnCommandPropertyChanged;
            }

            protected override void SetItem(int index, ScriptCommandContainer item)
            {
                // The replaced command is unhooked first, so it stops notifying this document once
                // it leaves the list.
                this[index].Command.PropertyChanged -= owner.OnCommandPropertyChanged;
                base.SetItem(index, item ?? throw new ArgumentNullException(nameof(item)));
                item.Command.PropertyChanged += owner.OnCommandPropertyChanged;
            }

            protected override void RemoveItem(int index)
            {
                this[index].Command.PropertyChanged -= owner.OnCommandPropertyChanged;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                // Each command is unhooked while the items are still enumerable, before the base
                // clear empties the list.
                foreach (var item in this)
                {
                    item.Command.PropertyChanged -= owner.OnCommandPropertyChanged;
                }
                base.ClearItems();
            }
        }
    }
}
