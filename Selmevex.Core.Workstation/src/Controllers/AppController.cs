using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Project;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;
using Microsoft.Win32;

namespace Selmevex.Core.Workstation.Controllers
{
    /// <summary>
    /// Root class for the selmevex core
    /// </summary>
    public class AppController : ICadBaseController, IEventBroker
    {
        /// <summary>
        /// An event that is fired whenever the last ImportCmd of a recipe is removed
        /// </summary>
        public event EventHandler<EventArgs> ImportExportCommandRemoved;

        /// <summary>
        /// Event that facilitates sharing notifications between different classes/executables
        /// </summary>
        public event EventHandler<BrokeredEventArgs> BrokeredEvent;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cachingEnabled">A value indicating whether caching should be enabled</param>
        public AppController(bool cachingEnabled)
        {
            #region Create new controller for handling UI commands

            #region Handle CadDocument changed events in CT and Render toolkits

            // This subscribes before the recipe and caching are set up, so a change raised during
            // construction can reach a partly built controller.
            CoreToolkitFactory.Instance.CadDocumentChanged += TKFactory_CadDocumentChanged;

            #endregion Handle CadDocument changed events in CT and Render toolkits

            #region Setup Render Toolkit

            RenderTK = RenderToolkit.GetCachedCopy();

            #endregion Setup Render Toolkit

            #region Setup the command container...

            // Enable the scripting document
            SetupCommandContainer();

            // Setup project document
            SetProjectDocumentVariable(new CadProjectDocument());

            // Setup caching
            SetupCacheManager(cachingEnabled);

            // Clear files in temp directory that are not in use
            ClearFiles();

            #endregion Setup the command container...

            #region Setup object bindings for hooking up to the recipe...
            // Handle variable changes to rebind the recipe's event broker
            CommandContainer.VariableSet += CommandContainer_VariableSet;
            #endregion
            StandardDynamicObjectTypes.SetEventBroker(this);

            #endregion Create new controller for handling UI commands
        }

        private void TKFactory_CadDocumentChanged(object sender, EventArgs e)
        {
            // The document is read again from the factory, so the broker goes to the new document.
            // A null document skips the binding, but the refresh is still sent.
            var cadDoc = CadDocument;

            if (cadDoc != null)
            {
                cadDoc.EventBroker = this;
            }

            ReceiveEvent(BrokeredEventType.RefreshCommands, null);
        }

        private void CommandContainer_VariableSet(object sender, VariableSetEventArgs e)
        {
            if (e.VariableName == "Recipe")
            {
                // A new recipe object does not inherit the broker, so it is bound again each time
                // the "Recipe" variable is set.
                CadScriptDocument.EventBroker = this;
            }
        }

        /// <summary>
        /// Command container for storing global variables
        /// </summary>
        private readonly IScriptDocument _commandContainer = new CoreScriptDocument();

        /// <summary>
        /// This dictionary is used to hold notifications created on threads that are not the main UI thread. Every time a notification
        /// is received, it is added to the dictionary and then when the UI thread is not busy, it picks up the dictionary and
        /// sends the notifications.
        /// </summary>
        private readonly Dictionary<BrokeredEventType, System.Collections.IEnumerable> _backgroundNotifications =
            new Dictionary<BrokeredEventType, System.Collections.IEnumerable>();

        /// <summary>
        /// This object is used as a lock for changes to the backgroundNotifications dictionary.
        /// </summary>
        private readonly object _backgroundNotificationLockObject = new object();

        /// <summary>
        /// Getter/setter for the render toolkit
        /// </summary>
        public IRenderToolkit RenderTK
        {
            get { return (IRenderToolkit)CommandContainer.GetVariable("RenderToolkit"); }
            set { CommandContainer.SetVariable("RenderToolkit", value); }
        }

        /// <summary>
        /// Sets the project document in the command container.
        /// </summary>
        /// <param name="inProjectDoc"></param>
        private void SetProjectDocumentVariable(ICadProjectDocument inProjectDoc)
        {
            CommandContainer.SetVariable("ProjectDoc", inProjectDoc);
        }

        #region Caching code

        /// <summary>
        /// Gets/sets the cache mode used by the document
        /// </summary>
        public ECacheMode CacheMode
        {
            get { return CoreCacheManager.Instance.GetCacheMode(); }
            set
            {
                // Setting the mode it already has does nothing, so the handler is not attached
                // twice. Any value other than File or NoCache is ignored.
                if (CoreCacheManager.Instance.GetCacheMode() != value)
                {
                    if (value == ECacheMode.File)
                    {
                        SetupCacheManager(true);
                    }
                    else if (value == ECacheMode.NoCache)
                    {
                        TerminateCacheManager();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Getter/setter for the script document
        /// </summary>
        public ICadScriptDocument CadScriptDocument
        {
            get { return (ICadScriptDocument)CommandContainer.GetVariable("Recipe"); }
            set { CommandContainer.SetVariable("Recipe", value); }
        }

        public IScriptDocument CommandContainer
        {
            get { return _commandContainer; }
        }

        /// <summary>
        /// Sets a new script document in the command container.
        /// </summary>
        private void SetupCommandContainer()
        {
            CadScriptDocument = new CadScriptDocument();
        }

        /// <summary>
        /// This method checks for directories in the core temp directory that were created by Selmevex Core.
        /// If any of those still exist, then it checks to see if the process to which they belong has
        /// ended. If so, these directories are removed.
        /// </summary>
        private static void ClearFiles()
        {
            var tempDirectory = ApplicationInfo.GetSelmevexCoreTempDirectoryPath();

            if (!Directory.Exists(tempDirectory))
            {
                return;
            }

            ClearFilesWithPattern(tempDirectory, "EBOM_*");
            ClearFilesWithPattern(tempDirectory, "HSF_*");
        }

        private static void ClearFilesWithPattern(string search_folder, string searchPattern)
        {
            foreach (var folder in Directory.GetDirectories(search_folder, searchPattern))
            {
                var lastUnderScore = folder.LastIndexOf('_');
                // A folder without an underscore carries no process id, so it is left alone.
                if (lastUnderScore == -1) continue;
                // The text after the last underscore is taken as a process id, so "HSF_1234" gives
                // 1234. A folder whose suffix is not numeric carries no process id, so it is left alone.
                int processIdStr;
                if (!int.TryParse(folder.Substring(lastUnderScore + 1, (folder.Length - 1) - lastUnderScore), NumberStyles.Integer, CultureInfo.InvariantCulture, out processIdStr)) continue;
                // GetProcessById throws when no process with that id is running. Only then is the
                // folder treated as stale and deleted. A folder whose id is still live, including
                // one reused by an unrelated process, is kept.
                try { Process.GetProcessById(processIdStr); }
                catch
                {
                    // Deletion is best effort. A folder that is locked or already gone is skipped,
                    // and the scan goes on to the next folder.
                    try { Directory.Delete(folder, true); }
                    catch { } // ignore errors
                }
            }
        }

        /// <summary>
        /// Sets up the cache manager
        /// </summary>
        private static void SetupCacheManager(bool bVal)
        {
            if (bVal)
            {
                // The three calls short-circuit in order. If any one returns false, the remaining
                // calls are skipped and the cache falls back to NoCache. DeleteCacheLocation runs
                // right after SetCacheLocation, so each run starts from an empty "SelmevexCache"
                // location.
                if (!CoreCacheManager.Instance.SetCacheMode(ECacheMode.File) ||
                    !CoreCacheManager.Instance.SetCacheLocation("SelmevexCache", false) ||
                    !CoreCacheManager.Instance.DeleteCacheLocation("SelmevexCache"))
                {
                    CoreCacheManager.Instance.SetCacheMode(ECacheMode.NoCache);
                    LoggingDocument.Instance.Log(LoggingLevel.WARNING, "error", "Error initializing the cache manager. Cache will not be used.");
                    // This dialog blocks. When it is reached from the constructor, construction
                    // waits until the user closes it.
                    MessageBox.Show("Error initializing the cache manager. Cache is disabled.", "Cache Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    // The error handler is attached only on success. TerminateCacheManager
                    // detaches it only when the mode is not NoCache, which keeps attach and detach
                    // paired.
                    CoreCacheManager.Instance.CacheError += CacheManager_CacheError;
                }
                return;
            }

            CoreCacheManager.Instance.SetCacheMode(ECacheMode.NoCache);
        }

        /// <summary>
        /// Terminates the cache manager
        /// </summary>
        private static void TerminateCacheManager()
        {
            // Make sure cache manager is on with file cache
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.NoCache)
            {
                CoreCacheManager.Instance.CacheError -= CacheManager_CacheError;
                // Flush out the cache!
                if (!CoreCacheManager.Instance.ClearCacheDocuments(true))
                {
                    LoggingDocument.Instance.Log(LoggingLevel.INFO, "info", "Error deleting cache documents in TerminateCacheManager method.");
                }
            }
            // Do the termination anyway, it should handle everything
            CoreCacheManager.Instance.Terminate(true);
        }

        /// <summary>
        /// Gets a cache directory name based on time and the passed in name.
        /// </summary>
        /// <param name="inName"></param>
        /// <param name="inReplaceTimeStamp"></param>
        /// <returns></returns>
        public static string GetCacheDirectoryName(string inName, bool inReplaceTimeStamp)
        {
            string directoryName = null;

            if (inName != null)
            {
                var currentTime = DateTime.Now;

                if (!inReplaceTimeStamp)
                {
                    // The time parts are joined without separators or padding, so different times
                    // can produce the same name. For example, day 1 and hour 12 give "112", and so
                    // do day 11 and hour 2.
                    directoryName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}{2}{3}{4}{5}", inName, currentTime.Day, currentTime.Hour, currentTime.Minute, currentTime.Second, currentTime.Millisecond);
                }
                else
                {
                    // We just have to replace the time in the name
                    var underScoreIndex = inName.LastIndexOf('_');
                    // With inReplaceTimeStamp set, everything after the last underscore is
                    // replaced. A name with no underscore, or a null name, returns null.
                    if (underScoreIndex != -1)
                    {
                        // The parts are formatted with the current culture here, unlike the
                        // InvariantCulture format in the branch above.
                        directoryName = inName.Substring(0, underScoreIndex + 1) + currentTime.Day.ToString() + currentTime.Hour.ToString() + currentTime.Minute.ToString() + currentTime.Second.ToString() + currentTime.Millisecond.ToString();
                    }
                }
            }
            return directoryName;
        }

        private static void DeleteCacheInformation(ICadPart inCadPart)
        {
            if (!CoreCacheManager.Instance.DeleteCacheLocation(inCadPart.Id.ToString(CultureInfo.InvariantCulture)))
            {
                LoggingDocument.Instance.Log(LoggingLevel.WARNING, "error", "Error deleting cache location in Remove import command");
            }
        }

        private static void CacheManager_CacheError(object sender, CacheErrorEventArgs e)
        {
            MessageBox.Show("Error saving data to cache.", "Cache Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        #region IUIBaseController Members

        /// <summary>
        /// This function shuts down all objects of the core controller
        /// </summary>
        public void Shutdown(ICoreRenderer inRenderView)
        {
            // The document is captured before the cache is terminated and before the render view
            // is detached, so it can be disposed afterwards.
            var cadDocument = CoreToolkitFactory.Instance.GetCadDocument();
            // Terminate the cache manager
            TerminateCacheManager();

            if (inRenderView != null)
            {
                // No longer using the CAD document
                SetRenderDocumentToNull(inRenderView);
            }

            if (cadDocument != null)
            {
                // The factory reference is cleared before disposal, so nothing obtains the
                // document through the factory while it is being torn down.
                CoreToolkitFactory.Instance.SetCadDocument(null);
                cadDocument.Dispose();
            }

            // Kernel shutdown
            CoreToolkitFactory.Instance.CadKernel?.Clear();
            CoreToolkitFactory.Instance.CadKernel?.KernelShutdown(true);
            // The kernel is cleared and shut down before its reference is set to null. The
            // null-conditional calls make a repeated shutdown do nothing to the kernel.
            CoreToolkitFactory.Instance.CadKernel = null;
        }

        private void SetRenderDocumentToNull(ICoreRenderer inRenderView)
        {
            if (RenderTK != null && !RenderTK.SetDocument(null))
            {
                LoggingDocument.Instance.Log(LoggingLevel.WARNING, "error", "Error setting the document to null in render toolkit.");
            }
        }
        /// <summary>
        /// Removes a single export command arg from the recipe (or single command instance if it only has one arg).
        /// </summary>
        /// <param name="inDeadExportArg"></param>
        public void RemoveExportCmd(IImportExportCmdArgs inDeadExportArg)
        {
            // When the recipe has no "ExportCmd", command is null and the next line throws.
            var command = (ICadCommand)CadScriptDocument.FindFirstCommandWithName("ExportCmd");
            command.RemoveCommandArgs(inDeadExportArg);

            // Only the first command named "ExportCmd" is changed. Once it has no arguments left,
            // every command with that name is removed.
            if (command.CommandArgumentCount == 0)
            {
                // Remove all exports from the recipe
                CadScriptDocument.RemoveAllCommandsWithName(command.CommandName);
            }

            SendExportCommandRemovedEvent();
        }

        /// <summary>
        /// Removes an import command from the recipe
        /// </summary>
        /// <param name="argToRemove"></param>
        /// <param name="progressTracker"></param>
        public ICommandOutputArgs RemoveImportCmd(ICommandArgs argToRemove, ProgressTracker progressTracker)
        {
            var treeObject = GetVariableFromCommandContainer<ITreeObjectProvider>("TreeObjectProvider");

            treeObject.PauseTreeUpdates();

            // Dead entities are gathered before anything is removed, because the later steps match
            // against this list.
            List<ICadEntity> deadEntities = CadScriptDocument.GatherDeadEntities(argToRemove.ActionId, CadDocument.GetProduct());

            // Clear the restructure actions on entities that are going to be deleted.
            foreach (ICadEntity entity in deadEntities)
            {
                // Restructure actions on dead entities are cleared before their fingerprints are
                // checked and before the purge, while the entities still exist in the product.
                GetCadRefreshController().ClearActionOnEntity("RestructureProductCmd", entity, CadScriptDocument, progressTracker.CreateSubtracker());
            }

            foreach (var command in CadScriptDocument.GetAllCommands())
            {
                var argsToRemove = new List<ICommandArgs>();

                if (command is ICadFingerprintBasedCmd)
                {
                    foreach (var argument in command.CommandArgsList)
                    {
                        // This cast assumes that every argument of a fingerprint-based command
                        // implements IFingerprintBasedArgs. Any other argument type throws
                        // InvalidCastException.
                        var fingerprintArgs = (IFingerprintBasedArgs)argument;

                        var fingerprintMatchCode = new EFingerprintMatchCodes();

                        var entityToMatch = CadProduct.FindEntityByFingerprint(fingerprintArgs.Fingerprint,
                            out fingerprintMatchCode);

                        // An argument is dropped when its fingerprint no longer resolves to an
                        // entity, or when it resolves to an entity about to be purged.
                        if (entityToMatch == null || deadEntities.Contains(entityToMatch))
                        {
                            argsToRemove.Add(fingerprintArgs);
                        }
                    }
                }

                if (argsToRemove.Count > 0)
                {
                    // The arguments are collected first and removed after the loop over them.
                    // RemoveCommand can also remove commands from the script while GetAllCommands
                    // is being enumerated.
                    RemoveCommand(command, argsToRemove);
                }
            }

            // The import argument itself is removed only after the dependent commands are pruned.
            // The purge follows, so the entities are still present during the fingerprint lookups.
            CadScriptDocument.RemoveCommandArg(argToRemove);

            // Remove the imported stuff
            CadProduct.Purge(deadEntities, argToRemove.ActionId);

            // Pending cache documents are flushed before the per-part cache locations are deleted.
            // Each location is keyed by the part id, formatted with the invariant culture.
            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.NoCache)
            {
                if (!CoreCacheManager.Instance.FlushCacheDocuments())
                {
                    LoggingDocument.Instance.Log(LoggingLevel.WARNING, "error", "Error flushing cache documents during remove import command");
                }

                // Delete cache information
                foreach (var entity in deadEntities)
                {
                    if (entity is ICadPart)
                    {
                        DeleteCacheInformation((ICadPart)entity);
                    }
                }
            }

            SendExportCommandRemovedEvent();

            // Tree updates resume only on this path. An exception anywhere above leaves updates
            // paused.
            treeObject.ResumeTreeUpdates();

            CadScriptDocument.ForceInspectionPlanningRefresh();

            // The script is regenerated last, after the purge and the cache cleanup.
            CadScriptDocument.RegenerateScript(ECadCommandType.Init, ECadCommandType.Invalid, progressTracker.CreateSubtracker());

            return CoreCommandOutputArgs.SucceededArgs;
        }

        private void SendExportCommandRemovedEvent()
        {
            ImportExportCommandRemoved?.Invoke(this, new EventArgs());
        }

        private void RemoveCommand(ICommand command, IEnumerable<ICommandArgs> argsToRemove)
        {
            // Remove the relevant command args
            foreach (var arg in argsToRemove)
            {
                command.RemoveCommandArgs(arg);
            }

            // If there are no more args of that type, we can remove the command itself
            if (command.CommandArgumentCount == 0)
            {
                // This removes every command that shares this name, not only this instance.
                CadScriptDocument.RemoveAllCommandsWithName(command.CommandName);
            }
        }

        /// <summary>
        /// Returns a helper object that encapsulates the life cycle of a single refresh operation.
        /// </summary>
        private ICadRefreshController GetCadRefreshController()
        {
            return new CadRefreshController();
        }

        /// <summary>
        /// Adds a command to a safe spot in the command container
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandInstanceName"></param>
        /// <returns></returns>
        public ICommand AddCommandToCommandContainer(ICommand command, string commandInstanceName)
        {
            return CommandContainer.AddCommand(commandInstanceName, command);
        }

        /// <summary>
        /// Gets a command instance from the command container
        /// </summary>
        /// <param name="commandInstanceName"></param>
        /// <returns></returns>
        public ICommand GetCommandInstanceFromCommandContainer(string commandInstanceName)
        {
            return CommandContainer.GetCommandInstance(commandInstanceName);
        }

        /// <summary>
        /// Gets a variable from the command container
        /// </summary>
        /// <typeparam name="TVariable"></typeparam>
        /// <param name="variableName"></param>
        /// <returns></returns>
        public TVariable GetVariableFromCommandContainer<TVariable>(string variableName)
        {
            return (TVariable)CommandContainer.GetVariable(variableName);
        }

        public void SetVariableInCommandContainer<TVariable>(string variableName, TVariable value)
        {
            CommandContainer.SetVariable(variableName, value);
        }

        /// <summary>
        /// Gets the current CAD product
        /// </summary>
        public ICadProduct CadProduct
        {
            get
            {
                var cadDocument = CadDocument;
                return cadDocument?.GetProduct();
            }
        }

        /// <summary>
        /// Gets the current CAD document
        /// </summary>
        public ICadDocument CadDocument
        {
            get
            {
                return CoreToolkitFactory.Instance.GetCadDocument();
            }
        }

        /// <summary>
        /// Disposes of the CAD document
        /// </summary>
        public void DisposeOfCadDocument()
        {
            CadDocument.Dispose();
        }

        #endregion IUIBaseController Members

        /// <summary>
        /// This method is required so that the recipe can control the values of commands that the user interface creates,
        /// and then after running the recipe, the values of the commands can match what the user interface expects.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="parameterName"></param>
        /// <param name="variableName"></param>
        public void OverrideCommandBinding(ICommand command, string parameterName, string variableName)
        {
            this.CommandContainer.OverrideBinding(command, parameterName, variableName);
        }

        public void ReceiveEvent(BrokeredEventType eventType, System.Collections.IEnumerable data)
        {
            var thread = System.Threading.Thread.CurrentThread;
            // Only the thread named "UI Command Background Worker" is queued. Every other thread,
            // including non-UI threads with other names, raises BrokeredEvent directly on the
            // calling thread.
            if (thread.Name != "UI Command Background Worker")
            {
                this.BrokeredEvent?.Invoke(this, new BrokeredEventArgs(eventType, data));
            }
            else
            {
                lock (this._backgroundNotificationLockObject)
                {
                    // The first notification of a type stores a copied array, or null when there
                    // is no data. Copying means later changes to the caller's collection do not
                    // change what is released.
                    if (!this._backgroundNotifications.ContainsKey(eventType))
                        this._backgroundNotifications.Add(eventType, data == null ? null : data.Cast<object>().ToArray());
                    else
                    {
                        // A stored null counts as an empty set, so later data can still be merged
                        // into it. Merging keeps the order of first arrival and drops duplicates.
                        // For example, {a,b} followed by {b,c} is stored as {a,b,c}.
                        var existingData = this._backgroundNotifications[eventType] ?? new object[0];
                        // Incoming null data leaves the stored entry unchanged. A notification
                        // that was already queued with data keeps that data.
                        if (data != null) this._backgroundNotifications[eventType] = existingData.Cast<object>().Concat(data.Cast<object>()).Distinct().ToArray();
                    }
                }
            }
        }

        public void ReleaseBrokeredNotifications()
        {
            KeyValuePair<BrokeredEventType, System.Collections.IEnumerable>[] pending;
            lock (this._backgroundNotificationLockObject)
            {
                // The dictionary is copied and emptied under _backgroundNotificationLockObject,
                // the same lock ReceiveEvent writes it under.
                pending = this._backgroundNotifications.ToArray();

                // The queue is emptied even when nobody is subscribed, so notifications raised while
                // there are no handlers are dropped, not held.
                this._backgroundNotifications.Clear();
            }

            if (this.BrokeredEvent != null)
            {
                foreach (var kvp in pending)
                    this.BrokeredEvent(this, new BrokeredEventArgs(kvp.Key, kvp.Value));
            }
        }
    }
}
