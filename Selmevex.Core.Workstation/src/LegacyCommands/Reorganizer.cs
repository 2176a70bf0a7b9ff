using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Utility;
using EntityType = Selmevex.Core.Framework.Utility.EntityType;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// The command which reorganizes the mating product based on settings
    /// found on the tree.
    /// </summary>
    public abstract class Reorganizer : SelectedEntityWatcher
    {
        #region Private Fields

        /// <summary>
        /// Holds the outcome of the last step run by PerformReorganization; OnPostExecute reports
        /// it, so it must be set before any early exit from that method.
        /// </summary>
        private IScriptOutputArgs _lastRecipeCommandResult;
        /// <summary>
        /// Only written through CreateAssemblyParameter; read when the restructure type is None or
        /// NotSpecified and when building ReorganizeSettingsInfo.
        /// </summary>
        private bool createAssemblyParameter;
        
        #endregion

        #region Protected Fields

        /// <summary>
        /// The ui reorganize settings.  Restructure type, assmebly path, dpn, collapse option.
        /// </summary>
        protected IReorganizeSettings uiReorganizeSettings;

        /// <summary>
        /// The target location of where to apply the reorganization.
        /// </summary>
        protected int targetLocation;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the selection 
        /// </summary>
        protected abstract IRichSelection ReorganizeSelection { get; }

        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        protected Reorganizer(string displayText, string detailedDisplayText)
            : base(displayText, detailedDisplayText)
        {
        }
        #endregion

        #region CoreCommand Overrides

        /// <summary>
        /// Gets the default execution mode for this command (whether or not it
        /// should ask for user input or create the command args itself).
        /// </summary>
        public override ExecutionType PreferredExecutionMode
        {
            // The command builds its own args from the current UI settings and selection, so no
            // input prompt is needed.
            get { return ExecutionType.CommandArgsNotRequired; }
        }
        #endregion CoreCommand Overrides


        #region Reorganizer Params

        /// <summary>
        /// Gets or sets the create assembly parameter
        /// </summary>
        [CoreCommandParameter("CreateAssembly", "False")]
        public bool CreateAssemblyParameter
        {
            // Write-only: the command framework sets it from the "CreateAssembly" parameter, which
            // defaults to "False".
            set { createAssemblyParameter = value; }
        }
        #endregion Reorganizer Params

        #region Factory Methods

        private IRestructureProductCmd BuildRestructureProductCmd()
        {
            return new RestructureProductCmd();
        }

        private ICollapseAssemblyCmd BuildCollapseAssemblyCmd()
        {
            return new CollapseAssemblyCmd();
        }

        private ICadCommand BuildDeleteCmd()
        {
            return new DeleteCmd();
        }

        private ICadRefreshController BuildCadRefreshController()
        {
            return new CadRefreshController();
        }

        /// <summary>
        /// Returns a clone so the caller's UI settings are never mutated; only a null
        /// SourceLocation is replaced, with the tree object's occurrence.
        /// </summary>
        private static IReorganizeSettings BuildSourceLocatedReorganizeSettings(
            IReorganizeSettings uiReorganizeSettingsToClone,
            ITreeObject treeObjectToCheckForMissingSourceLocation)
        {
            var uiSettingsWithValidSourceLocation =
                (IReorganizeSettings)uiReorganizeSettingsToClone.Clone();

            // A SourceLocation already set by the UI wins over the tree object's own occurrence.
            if (uiSettingsWithValidSourceLocation.SourceLocation == null)
            {
                uiSettingsWithValidSourceLocation.SourceLocation =
                    treeObjectToCheckForMissingSourceLocation.Occurrence;
            }

            return uiSettingsWithValidSourceLocation;
        }

        private IReorganizeSettings CreateReorganizeSettingsForTreeObject(ITreeObject treeObject, Dictionary<int, List<IFingerprintBasedArgs>> entityIdToRestructureArgMap)
        {
            return SettingsMapper.GetSettingsForTreeObject(treeObject, entityIdToRestructureArgMap);
        }

        private IReorganizeSettingsInfo BuildReorganizeSettingsInfo(IReorganizeSettings settingsFromTree,
            IReorganizeSettings validUiSettings,
            ITreeObject treeObject,
            IRestructureProductCmd restructureProductCmd,
            ICadProduct cadProduct)
        {
            return new ReorganizeSettingsInfo(settingsFromTree,
                                              validUiSettings,
                                              treeObject,
                                              restructureProductCmd,
                                              cadProduct,
                                              GetTreeObject(),
                                              createAssemblyParameter);
        }

        /// <summary>
        /// Builds a new mapper on each access; the lambda reads CadProduct lazily, so the mapper
        /// sees the product current at call time.
        /// </summary>
        private IReorganizeSettingsMapper SettingsMapper
        {
            get
            {
                return new ReorganizeSettingsMapper(() => CadProduct);
            }
        }

        private ITreeObject GetTreeObject()
        {
            return treeObjectProvider.GetTreeObject(targetLocation);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Evaluates if reorganize can execute.
        /// </summary>
        /// <returns>
        /// The validity of the reorganize settings.
        /// </returns>
        protected bool EvaluateIfReorganizeCanExecute(IRichSelection richSelection)
        {
            // Short-circuit order matters: AreReorganizeSettingsValid dereferences CadProduct and
            // treeObjectProvider, so both null checks must come first.
            return
                CadProduct != null &&
                treeObjectProvider != null &&
                richSelection.IsAnyComponentOccurrenceSelected &&
                AreReorganizeSettingsValid(CadProduct, richSelection, true, null);
        }

        /// <summary>
        /// Checks every selected occurrence against the current UI settings. With
        /// bailOnFirstProblem it stops at the first invalid one; otherwise it visits all, so the
        /// handler sees every occurrence whose collapse option turns on. An empty selection returns
        /// true.
        /// </summary>
        private bool AreReorganizeSettingsValid(ICadProduct cadProduct, IRichSelection richSelection, bool bailOnFirstProblem, Action<ICadComponentOccurrence> collapsedAssemblyOccurrenceHandler)
        {
            var restructureProdCmd = BuildRestructureProductCmd();
            var settingsAreValid = true;
            Dictionary<int, List<IFingerprintBasedArgs>> entityIdToRestructureArgMap = null;
            var cadRootOccurrence = cadProduct.RootOccurrence;

            foreach (var componentOccurrence in richSelection.GetComponentOccurrences())
            {
                // Built lazily inside the loop so an empty selection never builds the map.
                if (entityIdToRestructureArgMap == null)
                {
                    entityIdToRestructureArgMap = SettingsMapper.BuildEntityIdToRestructureArgMap(recipe, cadProduct);
                }

                // Get the data object from tree for this component occurrence
                var treeObject = treeObjectProvider.GetTreeObject(componentOccurrence.Id);

                // Get valid UI settings for procesing this occurrence
                var validUiSettings = BuildSourceLocatedReorganizeSettings(uiReorganizeSettings, treeObject);
                
                // Create reorganize settings based on current command parameters
                IReorganizeSettings settingsFromTree = CreateReorganizeSettingsForTreeObject(treeObject,
                    entityIdToRestructureArgMap);

                // If the settings the UI wants to use are invalid, get out
                if (componentOccurrence != cadRootOccurrence &&
                    componentOccurrence.TypeOfEntity == EntityType.Assembly &&
                    validUiSettings.ReferencedPart != null &&
                    cadProduct.FindEntityByFingerprint(validUiSettings.ReferencedPart) != componentOccurrence.DagComponent)
                {
                    // An assembly whose referenced part differs from its own component is rejected
                    // only when its creating action was CreateNewPartAndUseAsDpn; a missing or
                    // different action lets the check pass.
                    var newPartRestructureCmdArgs = recipe.GetCommandArgByActionId(componentOccurrence.DagComponent.ActionId) as IRestructureProductCmdArgs;
                    if (newPartRestructureCmdArgs?.RestuctureAction == ERestructureAction.CreateNewPartAndUseAsDpn)
                    {
                        settingsAreValid = false;
                        if (bailOnFirstProblem)
                        {
                            break;
                        }
                    }
                }

                // Tree settings get the same source fallback as the UI settings, so the comparison
                // in ReorganizeSettingsInfo is between like values.
                if (settingsFromTree.SourceLocation == null)
                {
                    settingsFromTree.SourceLocation = treeObject.Occurrence;
                }

                var reorganizeSettingsInfo =
                    BuildReorganizeSettingsInfo(settingsFromTree, validUiSettings, treeObject, restructureProdCmd,
                                                cadProduct);

                // did the ui settings change relative to the tree settings
                if (!reorganizeSettingsInfo.SettingsAreValid
                    || !reorganizeSettingsInfo.SettingsAreDifferent)
                {
                    // Settings equal to the tree's are treated as invalid too, so the command is
                    // disabled when nothing would change.
                    settingsAreValid = false;
                    if (bailOnFirstProblem)
                    {
                        break;
                    }
                }

                // The handler is called for every occurrence still reached, even one already
                // marked invalid, as long as its collapse option changes to true.
                if (collapsedAssemblyOccurrenceHandler != null)
                {
                    if (reorganizeSettingsInfo.CollapseOptionChanged &&
                        validUiSettings.CollapseAssembly != null)
                    {
                        if (validUiSettings.CollapseAssembly.Value)
                        {
                            collapsedAssemblyOccurrenceHandler(componentOccurrence);
                        }
                    }
                }
            }

            return settingsAreValid;
        }
        #endregion Helper Methods

        #region SelectedEntityWatcher Overrides

        /// <summary>
        /// Gathers, for every selected assembly that would be collapsed, the usages of entities in
        /// its subtree; any usage blocks the command with an error listing them.
        /// </summary>
        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            var collapsedAssemblyUsages = new List<EntityUsage>();

            var cadProduct = CadProduct;
            var occurrences = CurrentSelection.GetComponentOccurrences().OfType<ICadAssemblyOccurrence>();
            var cadOccurrenceMap = new Dictionary<int, ICadOccurrence[]>();
            // cadOccurrenceMap is filled by this call and then reused by budAction, so this call
            // must come before AreReorganizeSettingsValid runs the handler.
            var usageMap = cadProduct.GetOccurrenceUsagesIgnoringLegalCollapseViewsUnderSpecifiedAssemblyOccurrences(occurrences, cadOccurrenceMap);
            Action<ICadComponentOccurrence> budAction = occurrence =>
                {
                    foreach (ICadComponentOccurrence subAssemblyOccurrence in occurrence.GetSubtreeOccurrences(cadOccurrenceMap).OfType<ICadComponentOccurrence>())
                    {
                        List<EntityUsage> usages;
                        // Subtree occurrences with no usages are absent from the map; TryGetValue
                        // leaves usages null for them.
                        usageMap.TryGetValue(subAssemblyOccurrence, out usages);
                        if (usages != null)
                        {
                            collapsedAssemblyUsages.AddRange(usages);
                        }
                    }
                };

            // false for bailOnFirstProblem so all collapsing occurrences are visited; the validity
            // result is ignored here and only the gathered usages decide.
            AreReorganizeSettingsValid(cadProduct, CurrentSelection, false, budAction);

            if (collapsedAssemblyUsages.Count > 0)
            {
                //there is no way to safely collapse the assembly
                var message = "Core cannot safely collapse the assembly until the following usages of the assembly's children are eliminated:\r\n\r\n";
                // The same usage can be gathered from several subtrees, so Distinct keeps each
                // listed once.
                foreach (var entityUsage in collapsedAssemblyUsages.Distinct())
                {
                    message += string.Format("{0} '{1}'\r\n",entityUsage.UsageType, entityUsage.UsageDescription);
                }
                message += "\r\nIf you remove these usages, you will be able to collapse the assembly.";
                userInputService.ShowErrorMessage(message, "Cannot collapse assembly because entities are in use");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes any action necessary to execute the command on sucessful pre-execute 
        /// </summary>
        /// <param name="commandParameter">Contains specific command information, that may be unique to the command, passed from client to a ICadCommand</param>
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // We've determined that the combination of the new settings and the old is valid,
            // now apply the settings as changed.
            treeObjectProvider.PauseTreeUpdates();
            _lastRecipeCommandResult = CoreScriptOutputArgs.SucceededArgs;

            // A selected recipe query switches to updating that query's collapse action instead of
            // reorganizing each occurrence.
            var recipeQuery = ReorganizeSelection.SelectedRecipeQuery;
            //make a copy in case changing this web changes the designated selection
            IReorganizeSettings validUiSettingsCopy = (IReorganizeSettings) uiReorganizeSettings.Clone();

            if (recipeQuery == null)
            {
                var componentOccurrences = new List<ICadComponentOccurrence>(ReorganizeSelection.GetComponentOccurrences());
                // Iterates a copied list so changes made by the reorganization do not alter the
                // collection being walked.
                foreach (ICadComponentOccurrence componentOccurrence in componentOccurrences)
                {
                    // Get the data object from tree for this component occurrence
                    var treeObject = treeObjectProvider.GetTreeObject(componentOccurrence.Id);
                    if (treeObject != null)
                    {
                        // Get valid UI settings for procesing this occurrence
                        var validUiSettings = BuildSourceLocatedReorganizeSettings(validUiSettingsCopy, treeObject);

                        // Skips an occurrence whose parent is also selected when the change would
                        // be repeated through the parent.
                        if (!ShouldCrashBeAvoided(componentOccurrence, componentOccurrences, validUiSettings))
                        {
                            PerformReorganization(treeObject, validUiSettings, progressTracker);
                        }
                    }
                }
                //reorganize may cause orphaned features to hang around causing bugs
                BuildCadRefreshController().RemoveOrphanedUserCreatedComponents(recipe);
            }
            else
            {
                // A null CollapseAssembly means the UI made no collapse choice, so the query is
                // left unchanged.
                if (validUiSettingsCopy.CollapseAssembly != null)
                {
                    progressTracker.SetStatus("Updating Selected Query");

                    //this is the recipe query action.
                    //it is probably inside a MacroQuery, but is always a direct child of the query
                    var collapseCommandArgs = (IRestructureProductCmdArgs)recipeQuery.GetActions(ECadCommandType.Restructure).FirstOrDefault();

                    if (validUiSettingsCopy.CollapseAssembly.Value)
                    {
                        // Adds the collapse action only when the query does not already have one,
                        // so repeated runs do not stack actions.
                        if (collapseCommandArgs == null || collapseCommandArgs.RestuctureAction != ERestructureAction.CollapseAssembly)
                        {
                            recipe.ApplyOrUpdateActionsOnQuery(recipeQuery, CadProduct, progressTracker.CreateSubtracker(), new RestructureProductCmdArgs("CollapseAssemblyCmd") {RestuctureAction = ERestructureAction.CollapseAssembly});
                        }
                    }
                    else
                    {
                        // Un-collapsing reverts the query's restructure actions only when its
                        // first one is a collapse.
                        if (collapseCommandArgs != null && collapseCommandArgs.RestuctureAction == ERestructureAction.CollapseAssembly)
                        {
                            recipe.RevertContainedQueryActions(recipeQuery.ActionId, CadProduct, ECadCommandType.Restructure, progressTracker.CreateSubtracker());
                        }
                    }
                }
            }

            // Pairs with PauseTreeUpdates above; an exception thrown in between skips this call.
            treeObjectProvider.ResumeTreeUpdates();
        }

        /// <summary>
        /// True when the parent of this occurrence is in the selection and the type is Instance or
        /// Edit, or it is a Copy with a parent. An occurrence with a null parent returns false.
        /// </summary>
        private static bool ShouldCrashBeAvoided(ICadComponentOccurrence componentOccurrence, List<ICadComponentOccurrence> allComponentOccurrences, IReorganizeSettings validUiSettings)
        {
            //if this occurrence has a parent and is a copy, or is an instance or edit, and there is a parent selected, we don't want to reorganize ever
            return (componentOccurrence.Parent != null && validUiSettings.RestructureType == RestructureType.Copy
                || validUiSettings.RestructureType == RestructureType.Instance || validUiSettings.RestructureType == RestructureType.Edit)
                && componentOccurrence.Parent != null
                && allComponentOccurrences.Find(x => x.Id == componentOccurrence.Parent.Id) != null;
        }

        /// <summary>
        /// Applies the restructure, then collapse, then referenced-part change for one tree object;
        /// each later step runs only if the previous result succeeded.
        /// </summary>
        private void PerformReorganization(ITreeObject treeObject, IReorganizeSettings validUiSettings,
                                           ProgressTracker progressTracker)
        {
            //by default, do nothing
            _lastRecipeCommandResult = CoreScriptOutputArgs.SucceededArgs;

            // Rebuilt for every tree object because the earlier reorganizations in the same run
            // change the recipe.
            var entityIdToRestructureArgMap =
                SettingsMapper.BuildEntityIdToRestructureArgMap(recipe, CadProduct);
 
            // Create reorganize settings based on current command parameters
            IReorganizeSettings settingsFromTree = CreateReorganizeSettingsForTreeObject(treeObject,
                                                                                         entityIdToRestructureArgMap);

            var restructureProdCmd = BuildRestructureProductCmd();
            var collapseAssemblyCmd = BuildCollapseAssemblyCmd();

            var reorganizeSettingsInfo =
                BuildReorganizeSettingsInfo(settingsFromTree, validUiSettings, treeObject, restructureProdCmd,
                                            CadProduct);

            // The restructure step runs only when the type changed or the source is not the
            // target; collapse and referenced-part changes below are checked on their own.
            if (reorganizeSettingsInfo.RestructureOptionChanged ||
                reorganizeSettingsInfo.SourceLocationDoesNotMatchTargetLocation)
            {
                // Most restructure operations require a newly-created instance...
                ICadInstance newInstance = null;

                // build and execute the restructure cmd args
                switch (validUiSettings.RestructureType)
                {
                    case RestructureType.Instance:
                        // apply instance to assembly operation
                        progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Copying instance '{0}'...", treeObject.PublishedName));
                        _lastRecipeCommandResult = MoveAndCreateNewDestinationElement(validUiSettings, out newInstance, restructureProdCmd);
                        break;

                    case RestructureType.Edit:
                        // edit part under instance operation

                        // if the target instance (the change) used to be an instance or edit part
                        if (settingsFromTree.RestructureType == RestructureType.Instance ||
                            settingsFromTree.RestructureType == RestructureType.Edit)
                        {
                            // means we don't need to create a new instance and can use the existing one
                            progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Moving instance '{0}' (updating destination)...", treeObject.PublishedName));
                            _lastRecipeCommandResult = MoveToDifferentDestinationElement(validUiSettings, restructureProdCmd);
                        }
                        else
                        {
                            // It means that the target instance is brand-new (was a part or a new instance or an assembly),
                            //  need to create a new destination instance
                            progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Moving instance '{0}' (creating the destination)...", treeObject.PublishedName));
                            // Moving from a part or new instance is done as copy to the
                            // destination, then delete of the source; the delete runs only if the
                            // copy succeeded.
                            _lastRecipeCommandResult = MoveAndCreateNewDestinationElement(validUiSettings, out newInstance, restructureProdCmd);
                            if (_lastRecipeCommandResult.Success)
                            {
                                progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Moving instance '{0}' (deleting the source)...", treeObject.PublishedName));
                                _lastRecipeCommandResult = DeleteOriginalInstanceFromSourceParent(validUiSettings);
                            }                            
                        }
                        break;

                    case RestructureType.Copy:
                        // copy assembly operation
                        ICadDagComponent refComponent;
                        _lastRecipeCommandResult = CreateCopyOfReferencedPartOrAssembly(validUiSettings.SourceLocation, out refComponent, progressTracker);

                        if (_lastRecipeCommandResult.Success)
                        {
                            // create an instance with the original assembly as reference.
                            _lastRecipeCommandResult = MoveAndCreateNewDestinationElement(validUiSettings, out newInstance,
                                                                                          restructureProdCmd);
                        }

                        // refComponent and newInstance are only usable on success, so stop before
                        // dereferencing them.
                        if (!_lastRecipeCommandResult.Success) break;

                        _lastRecipeCommandResult = ApplyChangeInstanceReferenceCommand(newInstance, refComponent.Fingerprint,
                                                                                       restructureProdCmd);
                        break;

                    case RestructureType.Link:
                        // can't copy native operation

                        ICadDagComponent referencedDagComponent;
                        // Link copies the occurrence's own component, not SourceLocation, and
                        // repoints the existing instance instead of creating a new one.
                        _lastRecipeCommandResult = CreateCopyOfReferencedPartOrAssembly(treeObject.Occurrence, out referencedDagComponent, progressTracker);

                        if (!_lastRecipeCommandResult.Success) break;

                        _lastRecipeCommandResult = ApplyChangeInstanceReferenceCommand(treeObject.OccurrenceInstance,
                                                                                        referencedDagComponent.Fingerprint,
                                                                                        restructureProdCmd);
                        break;

                    case RestructureType.NotSpecified:
                    case RestructureType.None:

                        // With no restructure type, work happens only when the CreateAssembly
                        // parameter is set; otherwise the result stays succeeded.
                        if (createAssemblyParameter)
                        {
                            progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Creating assembly under '{0}'...", treeObject.PublishedName));
                            _lastRecipeCommandResult = CreateAssembly(treeObject, restructureProdCmd);
                        }
                        break;
                    default:
                    _lastRecipeCommandResult =
                        CoreScriptOutputArgs.FailedArgs.WithMessage("Unknown reorganization settings.");
                        break;
                }
            }

            // If the collapse option changed, tell Core to make it happen.
            if (reorganizeSettingsInfo.CollapseOptionChanged)
            {
                if (_lastRecipeCommandResult.Success)
                {
                    progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Collapsing assembly '{0}'...", treeObject.PublishedName));
                    // Reads CollapseAssembly.Value, which throws if CollapseOptionChanged is true
                    // while CollapseAssembly is null.
                    _lastRecipeCommandResult = CollapseAssembly(treeObject, validUiSettings.CollapseAssembly.Value, collapseAssemblyCmd);
                }
            }

            // If the Referenced Part changed, tell Core to make it happen.
            // (Referenced Part only matters in Edit mode)
            if (reorganizeSettingsInfo.ReferencedPartChanged)
            {
                if (_lastRecipeCommandResult.Success)
                {
                    progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Changing referenced part for '{0}'...", treeObject.PublishedName));
                    _lastRecipeCommandResult = ApplyChangeInstanceReferenceCommand(treeObject.OccurrenceInstance, validUiSettings.ReferencedPart, restructureProdCmd);
                }
            }
            // Run after every change so fingerprint entity ids in the first restructure command
            // match the product after regeneration.
            var restructureProductCmd = recipe.FindFirstCommandWithName("RestructureProductCmd") as ICadCommand;
            
            restructureProductCmd?.FixFingerprintEntityIds(CadProduct);            
        }

        private IScriptOutputArgs CreateCopyOfReferencedPartOrAssembly(ICadComponentOccurrence componentOccurrence, out ICadDagComponent refComponent, ProgressTracker progressTracker)
        {
            switch (componentOccurrence.TypeOfEntity)
            {
                case EntityType.Assembly:
                    progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, $"Copying assembly...", Array.Empty<object>()));
                    ICadAssembly assembly;
                    var assemblyArgs = BuildCadRefreshController().CopyAssembly(componentOccurrence.DagComponent as ICadAssembly, recipe, out assembly);
                    refComponent = assembly;
                    return assemblyArgs;
                // Any entity type other than Assembly is copied as a part.
                default: //defaulting to part since no other BPU can be created out of a component
                    progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, $"Copying part...", Array.Empty<object>()));
                    ICadPart part;
                    var partArgs = BuildCadRefreshController().CopyPart(componentOccurrence.DagComponent as ICadPart, recipe, out part);
                    refComponent = part;
                    return partArgs;
            }
        }

        /// <summary>
        /// Creates a new assembly, then an instance of it under the tree object's assembly; the
        /// instance is made only if the assembly was created.
        /// </summary>
        private IScriptOutputArgs CreateAssembly(ITreeObject treeObject, IRestructureProductCmd restructureProdCmd)
        {
            var createAssemblyArgs = restructureProdCmd.CreateCreateAssemblyArgs();

            // Add this args to the recipe and execute it on the product.
            var result = ExecuteSingleCommand(createAssemblyArgs);

            if (result.Success)
            {
                var newOcc = CadProduct.FindAssemblyByFingerprint(createAssemblyArgs.CreateAssembly_NewAssemblyFP);

                // get the newly created instance
                var createInstanceArgs = restructureProdCmd.CreateCreateInstanceArgs(newOcc, treeObject.Component as ICadAssembly);

                // Add this args to the recipe and execute it on the product.
                result = ExecuteSingleCommand(createInstanceArgs);
            }

            return result;
        }

        private IScriptOutputArgs CollapseAssembly(ITreeObject treeObject, bool collapseAssembly, ICollapseAssemblyCmd collapseAssemblyCmd)
        {
            var cadAssy = treeObject.Component as ICadAssembly;
            if (cadAssy == null)
            {
                // if it's not an assembly there's no work to do.
                return CoreScriptOutputArgs.SucceededArgs;
            }

            var collapseArgs = collapseAssemblyCmd.CreateCollapseAssemblyArgs(cadAssy);

            //EStickerType.SyntheticArgs is important because we need to be able to find the right command to remove when we un-collapse an assembly
            return ExecuteSingleCommand(collapseArgs,
                                        collapseAssembly ? EStickerType.SyntheticArgs : EStickerType.UserArgs);
        }

        private IScriptOutputArgs ApplyChangeInstanceReferenceCommand(ICadInstance changeRefInstance, ICoreFingerprint referencedAssemblyFp,
                                                                         IRestructureProductCmd restructureProdCmd)
        {
            // Get the index that represents our new assembly under which we're going to create the instance
            var changeFpArgs = restructureProdCmd.CreateChangeInstanceReferenceArgs(changeRefInstance,
                FindDagComponentByFingerprint(referencedAssemblyFp));

            return ExecuteSingleCommand(changeFpArgs);
        }

        private ICadDagComponent FindDagComponentByFingerprint(ICoreFingerprint referencedAssemblyFp)
        {
            return CadProduct.FindEntityByFingerprint(referencedAssemblyFp) as ICadDagComponent;
        }

        private IScriptOutputArgs MoveAndCreateNewDestinationElement(IReorganizeSettings uiReorganizeSettings,
                                                                        out ICadInstance newDestinationInstance, IRestructureProductCmd restructureProdCmd)
        {
            // Target is the occurrence at targetLocation, not the tree object being reorganized.
            var copyArgs = restructureProdCmd.CreateCopyInstanceToAssemblyArgs(uiReorganizeSettings.SourceLocation, GetTreeObject().Occurrence);

            var resultArgs = ExecuteSingleCommand(copyArgs);
            // The new instance is looked up even when the command failed; callers must check the
            // result before using it.
            newDestinationInstance =
                CadProduct.FindInstanceByFingerprint(copyArgs.CopyInstanceToAssembly_DestinationInstanceFP);


            return resultArgs;
        }

        private IScriptOutputArgs DeleteOriginalInstanceFromSourceParent(
            IReorganizeSettings uiReorganizeSettings)
        {
            var instanceToDelete = uiReorganizeSettings.SourceLocation.Instance;
            // Stays failed if DeleteCmd does not produce IDeleteCmdArgs.
            IScriptOutputArgs resultArgs = CoreScriptOutputArgs.FailedArgs.WithMessage("Could not create delete command arguments.");

            if (BuildDeleteCmd().CreateCommandArgs() is IDeleteCmdArgs deleteArgs)
            {
                // Only the occurrence is removed; the referenced part remains for the copy just
                // created.
                deleteArgs.DeleteAction = EPartDeletionMode.OnlyDeleteOccurrence;
                deleteArgs.Fingerprint = instanceToDelete.Fingerprint;
                resultArgs = BuildCadRefreshController().ModifyAndRegenerate(deleteArgs, new List<ICadEntity> { instanceToDelete }, EStickerType.SyntheticArgs, ECadCommandType.Modify, recipe);
            }

            return resultArgs;
        }

        private IScriptOutputArgs MoveToDifferentDestinationElement(
            IReorganizeSettings uiReorganizeSettings, IRestructureProductCmd restructureProdCmd)
        {
            // Need to change the destination parent of this instance
            var moveArgs = restructureProdCmd.CreateMoveInstanceToAssemblyArgs(uiReorganizeSettings.SourceLocation, GetTreeObject().Occurrence);

            return ExecuteSingleCommand(moveArgs);
        }

        /// <summary>
        /// Every step is recorded as synthetic Modify args in the recipe unless a caller asks
        /// otherwise.
        /// </summary>
        private IScriptOutputArgs ExecuteSingleCommand(IFingerprintBasedArgs commandArgs,
                                                          EStickerType userOrSyntheticArgs = EStickerType.SyntheticArgs)
        {
            return BuildCadRefreshController().ModifyAndRegenerate(commandArgs, null, userOrSyntheticArgs, ECadCommandType.Modify,
                                                  recipe);
        }

        #endregion

        #region SelectedEntityWatcher Overrides

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            // show message box if error args
            userInputService.HandlePostToolApply(_lastRecipeCommandResult, true);
        }

        #endregion
    }
}
