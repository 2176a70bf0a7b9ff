/*
 * Defines the shared base for the actions a workspace entry supports. Derived classes supply edit,
 * remove, open, refresh and browse behaviour, the error text and the primary path. The base holds
 * the item, recipe, command container and user-input service, all fixed at construction. Its
 * helpers mark the project unsaved through the command container, build preprocessed command
 * arguments and open files, reporting any failure to the user.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using System;
using System.Diagnostics;
using Selmevex.Core.Framework.Documents;
using WorkspaceItem = Selmevex.Core.Component.UI.Interfaces.DataObjects.WorkspaceItem;

namespace Selmevex.Core.Workstation.Controllers
{
    public abstract class WorkspaceItemStrategy
    {
        public abstract string ErrorText { get; }
        public abstract void Edit();
        public abstract void Remove();
        public abstract void Open();
        public abstract void Refresh();
        public abstract void Browse();

        protected readonly WorkspaceItem Item;
        protected readonly ICadScriptDocument Recipe;
        protected readonly IScriptDocument CommandContainer;
        protected readonly IUserInputService UserInputService;

        protected WorkspaceItemStrategy(WorkspaceItem item, ICadScriptDocument recipe, IScriptDocument commandContainer,
                                        IUserInputService userInputService)
        {
            Item = item;
            Recipe = recipe;
            CommandContainer = commandContainer;
            UserInputService = userInputService;
        }

        /// <summary>
        /// The default does nothing, so an item with only a primary path needs no override.
        /// </summary>
        public virtual void UpdateSecondaryPaths(Func<string, string> pathUpdater)
        {
        }

        public abstract string PrimaryPath { get; set; }

        /// <summary>
        /// A change is flagged as unsaved by setting the IsProjectSaved variable on the command
        /// container to false; call this after any edit that alters the project.
        /// </summary>
        protected void SetProjectDirty()
        {
            CommandContainer.SetVariable("IsProjectSaved", false);
        }

        public virtual void EditImportedAttributes()
        {
        }

        /// <summary>
        /// Preprocess runs again on every access, using the factory's current preprocessor
        /// variables, so read this once per operation; the cast throws if the result is not
        /// ICadCommandArgs.
        /// </summary>
        protected ICadCommandArgs PreprocessedArgs => (ICadCommandArgs)Item.CommandArgs.Preprocess(CoreToolkitFactory.Instance.PreprocessorVariables);

        protected void OpenFile(string fileName)
        {
            // Any failure from Process.Start, such as a missing file, goes to the user input
            // service together with the file name instead of reaching the caller.
            try
            {
                Process.Start(fileName);
            }
            catch (Exception ex)
            {
                UserInputService.ShowErrorMessage(ex.Message, "Unable to open file '" + fileName + "'");
            }
        }
    }
}
