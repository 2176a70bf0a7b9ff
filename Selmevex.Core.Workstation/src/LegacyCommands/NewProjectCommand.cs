
/*
 * Resets the application to an empty project, optionally saving the current one first.
 * OnPreExecute asks whether to save and, on Yes, asks for a target file. A cancelled prompt or a
 * missing file path aborts the whole command. OnExecute saves when requested and resets documents
 * only if the save succeeded. OnPostExecute reports save errors, keeps the saved flag across
 * post-apply handling, and clears the project file name.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using System.Windows;

    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Documents.Script;
    using Selmevex.Core.Framework.Documents.Script.CommandArgs;
    using Selmevex.Core.Framework.Factory;
    using Selmevex.Core.Framework.Logging;
    using Selmevex.Core.Framework.Logging.Documents;
    using Selmevex.Core.Framework.Toolkits;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Framework.DynamicObjectModel;
    using Selmevex.Core.Component.Caching.Interfaces.Manager;
    using Selmevex.Core.Component.Caching.Implementation.Manager;

    /// <summary>
    /// Resets the User Interface and Document Model to its initial state of running the Solution
    /// </summary>
    public class NewProjectCommand : ProjectSaver
    {
        public override string CommandName
        {
            get { return "NewProject"; }
        }

        /// <summary>
        /// The execute step stores its result here so OnPostExecute can report a save failure.
        /// </summary>
        private ICommandOutputArgs outputArgs = null;
        /// <summary>
        /// Carries the user's save choice from OnPreExecute to OnExecute. Yes means save before
        /// resetting, and No means reset without saving.
        /// </summary>
        private ConfirmationResponse confirmResets = ConfirmationResponse.Yes;
        private string fileToSaveProjectAs = null;
        private IRenderToolkit rendertoolkit;

        /// <summary>
        /// Sets the Command to Execute
        /// </summary>
        public NewProjectCommand()
            : base("&New Project", "Create a new Core project")
        {
            CanExecute = true;
        }

        public override ExecutionType PreferredExecutionMode
        {
            get { return ExecutionType.Primary; }
        }

        #region ICoreCommand Members

        [CoreCommandParameter("RenderToolkit", "RenderToolkit")]
        public IRenderToolkit RenderToolkitParameter
        {
            set { rendertoolkit = value; }
        }

        #endregion

        #region CoreCommand Members

        /// <summary>
        /// A null file path turns Yes into Cancel. So the command proceeds on Yes with a path or on
        /// No, and stops on Cancel.
        /// </summary>
        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            confirmResets = ConfirmSave(userInputService);
            if (confirmResets == ConfirmationResponse.Yes)
            {
                fileToSaveProjectAs = GetFileToSaveProjectAs(userInputService);
                if (fileToSaveProjectAs == null)
                {
                    confirmResets = ConfirmationResponse.Cancel;
                }
            }

            return confirmResets != ConfirmationResponse.Cancel;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            outputArgs = CoreCommandOutputArgs.SucceededArgs;

            if (confirmResets == ConfirmationResponse.Yes)
            {
                outputArgs = SaveProject(fileToSaveProjectAs, progressTracker);
            }
            // With No, outputArgs keeps its preset success value, so the reset runs without
            // saving. A failed save leaves the existing project untouched.
            if (outputArgs.Success && confirmResets != ConfirmationResponse.Cancel)
            {
                NewProjectResetDocuments(progressTracker);
            }
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            HandlePossibleSaveError(outputArgs, userInputService);

            // HandlePostToolApply may change the saved flag, so it is captured and restored. This
            // keeps the true value set during the reset.
            bool savedState = IsProjectSaved;
            userInputService.HandlePostToolApply(CoreScriptOutputArgs.SucceededArgs, true);
            IsProjectSaved = savedState;

            CurrentProjectFileName = "";
        }

        /// <summary>
        /// The order matters. The old recipe and geometry are cleared and the kernel is shut down
        /// before a fresh recipe is created. The standard attributes record is added last, so it
        /// lands in the new recipe. A cache-clearing failure is logged and the reset continues.
        /// </summary>
        private void NewProjectResetDocuments(ProgressTracker progressTracker)
        {
            ClearSelection();
            CoreCommandArgs.ResetActionIdStartingValue();

            if (Recipe != null)
            {
                Recipe.ClearCommands();
            }
            ClearGeometryDocument();
            ClearCachedDocuments();

            if (CoreCacheManager.Instance.GetCacheMode() != ECacheMode.None && !CoreCacheManager.Instance.ClearCacheDocuments(true))
            {
                LoggingDocument.Instance.Log(LoggingLevel.Error,
                    "error", "Error deleting cache documents in NewProjectResetDocuments method.");
            }

            // Replacing the recipe must precede CreateStandardAttributesRecord, which adds to and
            // regenerates Recipe.
            Recipe = new CadScriptDocument();
            CurrentProjectFileName = string.Empty;

            viewSelectionParameter.SetSelectedAnimationFrame(AnimationSequenceId.InvalidId, ViewId.InvalidId);
            ContextViewParameter = ViewId.InvalidId;
            viewSelectionParameter.ViewId = ViewId.InvalidId;
            IsProjectSaved = true;

            StandardDynamicObjectTypes.Clear();
            CreateStandardAttributesRecord(progressTracker);
        }

        private void CreateStandardAttributesRecord(ProgressTracker progressTracker)
        {
            AddAttributesCmdArgs addStdAttrAction = new AddAttributesCmdArgs("AddAttributesCmd");

            addStdAttrAction.DataConnectorId = Selmevex.Core.Framework.Documents.KnownDataConnectorIds.Standard;
            CadScriptDocument.AddStandardAttributeRecords(addStdAttrAction);

            Recipe.AddCommandArg(addStdAttrAction);
            Recipe.RegenerateScript(ECadCommandType.None, ECadCommandType.None, progressTracker.CreateSubtracker());
        }

        /// <summary>
        /// The document is cleared, disposed and dropped, and the render toolkit is then pointed at
        /// no document so it no longer refers to the disposed one. Failures are logged rather than
        /// thrown.
        /// </summary>
        private void ClearGeometryDocument()
        {
            if (CadDocument != null)
            {
                CadDocument.Clear();

                CadDocument.Dispose();
                CadDocument = null;
                if (rendertoolkit != null)
                {
                    if (!rendertoolkit.SetDocument(null))
                    {
                        LoggingDocument.Instance.Log(LoggingLevel.Error,
                            "error", "Error when setting the document to null in render toolkit.");
                    }
                }
                else
                {
                    LoggingDocument.Instance.Log(LoggingLevel.Error,
                        "error", "Error retreiving the render toolkit in ClearGeometryDocument");
                }
            }

            CoreToolkitFactory.Instance.CadKernel?.Clear();
        }

        /// <summary>
        /// The kernel is shut down and the factory's reference is dropped. This runs after
        /// ClearGeometryDocument, which still calls Clear on the kernel.
        /// </summary>
        private void ClearCachedDocuments()
        {
            CoreToolkitFactory.Instance.CadKernel?.KernelShutdown(true);
            CoreToolkitFactory.Instance.CadKernel = null;
        }

        /// <summary>
        /// Overriding with an empty body keeps CanExecute at the true set in the constructor.
        /// </summary>
        protected override void EvaluateCanExecute()
        {
            // Nothing to do
        }

        #endregion
    }
}
