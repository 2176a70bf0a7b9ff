using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Base of recipe commands: keeps the command's actions in order, reads and writes them, and
    /// reports every change of the list through PropertyChanged ("CommandArgsList").
    /// </summary>
    /// <remarks>
    /// A command is written as &lt;CommandName&gt; followed by one &lt;CommandArgsList&gt; element
    /// per action.
    /// </remarks>
    public abstract partial class CoreCommand : ICommand
    {
        private const string CommandNameElement = "CommandName";
        private const string ArgsElement = "CommandArgsList";

        private readonly List<ICommandArgs> commandArgs = new List<ICommandArgs>();
        private bool canExecute;
        private string instanceName;

        protected CoreCommand(string displayText, string detailedDisplayText)
        {
            DisplayText = displayText;
            DetailedDisplayText = detailedDisplayText;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string DisplayText { get; set; }

        public string DetailedDisplayText { get; set; }

        /// <summary>
        /// The name the command is written under; by default the class name.
        /// </summary>
        public virtual string CommandName
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// By default the command name; CAD commands turn it into a name for the user.
        /// </summary>
        public virtual string UserFriendlyActionName
        {
            get { return CommandName; }
        }

        public string InstanceName
        {
            get { return instanceName; }
            set
            {
                if (instanceName != value)
                {
                    instanceName = value;
                    OnPropertyChanged(nameof(InstanceName));
                }
            }
        }

        public bool CanExecute
        {
            get { return canExecute; }
            set
            {
                if (canExecute != value)
                {
                    canExecute = value;
                    OnPropertyChanged(nameof(CanExecute));
                }
            }
        }

        /// <summary>
        /// Commands keep their place in the execution order unless they say otherwise.
        /// </summary>
        public virtual bool IsOrderDependent
        {
            get { return true; }
        }

        /// <summary>
        /// Only commands that say so are read when just a recipe's imports and exports are wanted.
        /// </summary>
        public virtual bool IncludeInMinimalRead
        {
            get { return false; }
        }

        /// <summary>
        /// No inputs are bound to script variables unless a command binds them.
        /// </summary>
        public virtual IDictionary<string, string> DefaultBindings
        {
            get { return new Dictionary<string, string>(); }
        }

        public IEnumerable<ICommandArgs> CommandArgsList
        {
            get { return commandArgs.AsReadOnly(); }
        }

        public int CommandArgumentCount
        {
            get { return commandArgs.Count; }
        }

        protected static LoggingDocument Log
        {
            get { return LoggingDocument.Instance; }
        }

        /// <summary>
        /// A new, empty action; commands without actions return null.
        /// </summary>
        public virtual ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        /// <summary>
        /// Runs the given actions. A command that has nothing to run for them succeeds.
        /// </summary>
        public virtual ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList,
            ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            return CoreCommandOutputArgs.SucceededArgs;
        }

        public void AddCommandArgsToList(ICommandArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            OnAddArgs(args);
            commandArgs.Add(args);
            OnCommandArgsChanged();
        }

        /// <summary>
        /// Removes the given action, or when it is not in the list (for example a template built
        /// for the same entity) the first action that matches it. Nothing matching, nothing
        /// removed.
        /// </summary>
        public void RemoveCommandArgs(ICommandArgs args)
        {
            if (args == null)
            {
                return;
            }

            int index = IndexOfInstance(args);
            if (index < 0)
            {
                index = commandArgs.FindIndex(a => a.Matches(args));
            }
            if (index < 0)
            {
                return;
            }

            args = commandArgs[index];

            OnRemoveArgs(args);
            commandArgs.RemoveAt(index);
            OnCommandArgsChanged();
        }

        /// <summary>
        /// Puts the replacement where the existing action was; when the existing one is not in
        /// the list the replacement is appended.
        /// </summary>
        public void ReplaceCommandArgs(ICommandArgs existingArgs, ICommandArgs replacementArgs)
        {
            if (replacementArgs == null)
            {
                throw new ArgumentNullException(nameof(replacementArgs));
            }

            int index = IndexOfInstance(existingArgs);
            if (index < 0)
            {
                AddCommandArgsToList(replacementArgs);
                return;
            }

            OnRemoveArgs(existingArgs);
            OnAddArgs(replacementArgs);
            commandArgs[index] = replacementArgs;
            OnCommandArgsChanged();
        }

        /// <summary>
        /// The source takes the target's place: it lands after the target when it came before
        /// it, and before the target otherwise. Unknown ids leave the list as it is.
        /// </summary>
        public void ReorderCommandArgs(int sourceActionId, int targetActionId)
        {
            int sourceIndex = commandArgs.FindIndex(a => a.ActionId == sourceActionId);
            int targetIndex = commandArgs.FindIndex(a => a.ActionId == targetActionId);
            if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
            {
                return;
            }

            ICommandArgs source = commandArgs[sourceIndex];
            commandArgs.RemoveAt(sourceIndex);
            commandArgs.Insert(targetIndex, source);
            OnCommandArgsChanged();
        }

        public ICommandArgs GetCommandArgByActionId(int actionId)
        {
            return commandArgs.FirstOrDefault(a => a.ActionId == actionId);
        }

        public void AcceptVisitor(IRecipeVisitor visitor)
        {
            foreach (ICommandArgs args in commandArgs.ToArray())
            {
                args.AcceptVisitor(visitor);
            }
        }

        public IEnumerable<AttributeUsage> GetAttributeUsages(IDictionary<string, string> preprocessorVariables)
        {
            return commandArgs
                .SelectMany(args => args.Preprocess(preprocessorVariables).GetAttributeUsages())
                .ToList()
                .AsReadOnly();
        }

        public void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteElementString(CommandNameElement, CommandName);
            foreach (ICommandArgs args in commandArgs)
            {
                writer.WriteStartElement(ArgsElement);
                args.WriteXml(writer, fingerprintCatalog);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads every &lt;CommandArgsList&gt; element up to the end of the enclosing command element,
        /// where the reader is left. The command name is expected to have been read already.
        /// </summary>
        public void ReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            reader.MoveToElement();
            int commandDepth = reader.NodeType == XmlNodeType.EndElement ? reader.Depth : reader.Depth - 1;
            if (reader.NodeType == XmlNodeType.Element && reader.Name == CommandNameElement)
            {
                reader.Skip();
            }

            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == commandDepth))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == commandDepth + 1 && reader.Name == ArgsElement)
                {
                    ICommandArgs args = CreateCommandArgs();
                    if (args == null)
                    {
                        throw new CoreException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Command '{0}' has no arguments but the recipe lists some.", CommandName));
                    }
                    args.ReadXml(reader, scriptVersion, fingerprintCatalog);
                    AddCommandArgsToList(args);
                }
                reader.Read();
            }
        }

        /// <summary>
        /// Called before an action joins the list; a command may refuse it by throwing.
        /// </summary>
        protected virtual void OnAddArgs(ICommandArgs args)
        {
        }

        /// <summary>
        /// Called before an action leaves the list.
        /// </summary>
        protected virtual void OnRemoveArgs(ICommandArgs args)
        {
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private int IndexOfInstance(ICommandArgs args)
        {
            return commandArgs.FindIndex(a => ReferenceEquals(a, args));
        }

        private void OnCommandArgsChanged()
        {
            OnPropertyChanged(nameof(CommandArgsList));
        }
    }
}
