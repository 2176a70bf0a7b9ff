using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// A recipe command: a named operation holding the list of actions (arguments) it runs.
    /// </summary>
    public interface ICommand : INotifyPropertyChanged
    {
        /// <summary>
        /// The name the command is written under in recipes.
        /// </summary>
        string CommandName { get; }

        string UserFriendlyActionName { get; }

        /// <summary>
        /// Name of this instance within a script (used for display).
        /// </summary>
        string InstanceName { get; set; }

        bool CanExecute { get; }

        /// <summary>
        /// True when the command must sit at its place in the recipe's execution order.
        /// </summary>
        bool IsOrderDependent { get; }

        /// <summary>
        /// True when the command is read even when only a recipe's imports and exports are wanted.
        /// </summary>
        bool IncludeInMinimalRead { get; }

        /// <summary>
        /// Command input name to script variable name, used when the command is added to a script.
        /// </summary>
        IDictionary<string, string> DefaultBindings { get; }

        IEnumerable<ICommandArgs> CommandArgsList { get; }

        int CommandArgumentCount { get; }

        /// <summary>
        /// A new, empty action for this command.
        /// </summary>
        ICommandArgs CreateCommandArgs();

        ICommandArgs GetCommandArgByActionId(int actionId);

        void RemoveCommandArgs(ICommandArgs args);

        /// <summary>
        /// Moves the source action to the place of the target action.
        /// </summary>
        void ReorderCommandArgs(int sourceActionId, int targetActionId);

        ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList,
            ProgressTracker progressTracker, bool refreshErrorChecking = true);

        /// <summary>
        /// Reads the command's actions; the reader is inside the command's element and is left
        /// on that element's end.
        /// </summary>
        void ReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog);

        /// <summary>
        /// Writes the command's name and actions into the element the writer has open.
        /// </summary>
        void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog);

        void AcceptVisitor(IRecipeVisitor visitor);

        /// <summary>
        /// Attributes the command's actions use, after recipe variables are expanded.
        /// </summary>
        IEnumerable<AttributeUsage> GetAttributeUsages(IDictionary<string, string> preprocessorVariables);
    }
}
