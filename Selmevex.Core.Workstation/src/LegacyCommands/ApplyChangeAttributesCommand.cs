using Selmevex.Core.Framework;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using System.Globalization;
using System.Drawing;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Command that writes the values from the Set Attributes control onto the recipe, either as
    /// per-entity actions on the selected entities or as actions on a selected recipe query.
    /// </summary>
    public class ApplyChangeAttributesCommand : SelectedEntityWatcher
    {
        private readonly MainWindowViewModel _mainWindowViewModel;
        private IScriptOutputArgs _changeAttributeResult;
        private ISetAttributesDataWrapper _userAttributeSettings;

        public override string CommandName => "ChangeAttributes";

        public ApplyChangeAttributesCommand(MainWindowViewModel mainWindowViewModel)
            : base("Change Attributes", "Add a 'change attributes' action to the recipe")
        {
            _mainWindowViewModel = mainWindowViewModel;
            // The view model is held for the life of the command and this subscription is never
            // removed, so the command stays reachable as long as the view model does.
            mainWindowViewModel.PropertyChanged += MainWindowViewModel_PropertyChanged;
        }

        private void MainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.CanEditAttributes))
            {
                UpdateCanExecute();
            }
        }

        public override ExecutionType PreferredExecutionMode => ExecutionType.TaskBasedAsync;

        private void SettingsChangedHandler(object sender, EventArgs e) => UpdateCanExecute();

        /// <summary>
        /// Swapping the wrapper moves the DataChanged subscription to the new instance, so edits in
        /// an old settings object no longer drive CanExecute.
        /// </summary>
        [CoreCommandParameter("UIAttributeSettings", "InspectorAttributeSettings")]
        public ISetAttributesDataWrapper UserAttributeSettings
        {
            set
            {
                if (_userAttributeSettings != null)
                {
                    _userAttributeSettings.DataChanged -= SettingsChangedHandler;
                }

                _userAttributeSettings = value;
                if (_userAttributeSettings != null)
                {
                    _userAttributeSettings.DataChanged += SettingsChangedHandler;
                }
                UpdateCanExecute();
            }
        }

        protected ICadRefreshController RefreshController { get; set; } = new CadRefreshController();

        /// <summary>
        /// Every check that fails leaves CanExecute false. It becomes true only when editing is
        /// allowed, settings and a recipe exist, the selection has no document or page, and there
        /// is something to set or delete.
        /// </summary>
        private void UpdateCanExecute()
        {
            if (!_mainWindowViewModel.CanEditAttributes)
            {
                CanExecute = false;
                return;
            }

            if (_userAttributeSettings == null)
            {
                CanExecute = false;
                return;
            }

            if (recipe == null)
            {
                CanExecute = false;
                return;
            }
            
            // Pending deletions are rejected while any type still has its delete mode at None.
            if (_userAttributeSettings.DeletedAttributesDirty && _userAttributeSettings.AllData.Any(x => x.Value.DeleteAttributesMode == AttributeDeleteMode.None))
            {
                CanExecute = false;
                return;
            }

            IRichSelection richSelection = CurrentSelection;            

            if (richSelection.Count == 0)
            {
                CanExecute = false;
                return;
            }

            // Documents and document pages cannot take this action, so any selection that includes
            // one disables the command.
            if (richSelection.IsAnyDocumentSelected || richSelection.IsAnyDocumentPageSelected)
            {
                CanExecute = false;
                return;
            }

            if (_userAttributeSettings.AttributeValueCount > 0)
            {
                CanExecute = true;
                return;
            }

            // With no values to set, the command is still useful only if deletions have been
            // edited.
            CanExecute = _userAttributeSettings.DeletedAttributesDirty;
        }

        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            string valueErrorMessage = CheckValues();
            if (valueErrorMessage != null)
            {
                //There was an error with some value being set, so set the command
                //status appropriately and return an error.
                userInputService.ShowErrorMessage(valueErrorMessage);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first validation message found, or null when every value is acceptable on
        /// every entity it would reach. When a query is selected, the entities the query matches
        /// are checked as well as the entities selected directly.
        /// </summary>
        private string CheckValues()
        {
            ProductSearcher productSearcher = null;
            IRichSelection richSelection = CurrentSelection;
            IQueryCmdArgs selectedRecipeQuery = richSelection.SelectedRecipeQuery;
            if (selectedRecipeQuery != null)
            {
                //Determine whether the ChangeAttributes values match the query
                productSearcher = new ProductSearcher(CadDocument, true);
            }

            //Check if any of the attributes and values in the Set Attributes control provide invalid information
            //Otherwise the dynamic object itself will just silently ignore those attributes
            foreach (KeyValuePair<DynamicObjectTypeId, ISetAttributesData> typeData in _userAttributeSettings.AllData)
            {
                DynamicObjectTypeId typeId = typeData.Key;
                ModifiedAttributeValue[] values = typeData.Value.AttributeValues.ToArray();
                ICadEntity[] selectedEntities = richSelection.GetEntities(typeId).ToArray();
                
                // First check the entities that are currently selected
                string errorMessage = CheckValuesOnEntities(values, selectedEntities);
                if (errorMessage != null)
                {
                    return errorMessage;
                }

                // Then also check the ones that would be matched by a query, not just the ones currently selected.
                if (productSearcher != null)
                {
                    // Query results come back as generic search hits. The converter turns them
                    // into entities of this type, and hits of other types become null and are
                    // filtered out.
                    EntityConverter entityConverter = new EntityConverter(typeId);

                    ICadEntity[] queryEntities = productSearcher.Search(selectedRecipeQuery.Query)
                        .Select(entityConverter.ConvertEntity)
                        .Where(x => x != null)
                        .ToArray();

                    errorMessage = CheckValuesOnEntities(values, queryEntities);
                    if (errorMessage != null)
                    {
                        return errorMessage;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Values whose attribute the entity lacks count as valid. Only values that actually land
        /// on an entity are validated.
        /// </summary>
        private static string CheckValuesOnEntities(ModifiedAttributeValue[] values, IEnumerable<ICadEntity> entities)
        {
            var parser = new QueryJsParser(null);
            foreach (ICadEntity entity in entities)
            {
                foreach (ModifiedAttributeValue val in values)
                {
                    DynamicValidationResult result;
                    if (entity.HasAttribute(val.AttributeId))
                    {
                        string strVal = val.AttributeValue as string;
                        // A string wrapped in triple braces is an expression, so it is checked by
                        // parsing it rather than by the attribute's own validator. For example,
                        // "{{{a}}}" is parsed and never validated as a literal.
                        if (strVal != null && strVal.StartsWith("{{{") && strVal.EndsWith("}}}"))
                        {
                            try
                            {
                                parser.Parse(strVal);
                                result = new DynamicValidationResult();
                            }
                            catch (QueryJsException qjsEx)
                            {
                                string error = qjsEx.Message;
                                // The parser's message is extended with the source text marked at
                                // the failing index, so the user can see where the expression
                                // breaks.
                                error += ":\n" + QueryJsParser.FormatErrorAtSourceIndex(strVal, qjsEx.SourceIndex);
                                result = new DynamicValidationResult(error);
                            }
                        }
                        else
                        {
                            result = entity.ValidateValue(val.AttributeId, val.AttributeValue);
                        }
                    }
                    else
                    {
                        result = new DynamicValidationResult();
                    }

                    if (result.ErrorText != null)
                    {
                        return $"{entity.ObjectType.GetAttribute(val.AttributeId).DisplayName}:  {result.ErrorText}";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// _changeAttributeResult is reported in OnPostExecute. It starts as success and is
        /// overwritten per entity on the explicit-entity path.
        /// </summary>
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            //Assume best case until otherwise determined
            _changeAttributeResult = CoreScriptOutputArgs.SucceededArgs;

            IRichSelection richSelection = CurrentSelection;

            //Determine what path we're going to take based on whether the selected items 
            //includes a query or explicit items
            IQueryCmdArgs queryCmdArgs = richSelection.SelectedRecipeQuery;
            if (queryCmdArgs == null)
            {
                //There are no queries included in the selection, so we will have to work with explicit entities
                bool queryRefreshIsRequired = false;

                //Fill this dictionary with the entities that already have actions on them (if we find any).
                //Actions are associated with documents and dimensions because they are never reimplemented on the queries.
                IDictionary<ICadEntity, ICadCommandArgs> entityToActionDictionary = recipe.GetAllEntitiesWithActions(ECadCommandType.ChangeAttributes, CadProduct);

                // Regeneration is deferred until EndUpdate so all entities are modified before one
                // refresh. EndUpdate must run after the loop, even when no entity changed.
                RefreshController.BeginUpdate();

                foreach (KeyValuePair<DynamicObjectTypeId, ISetAttributesData> typeData in _userAttributeSettings.AllData)
                {
                    ApplyAttributesToEntities(typeData.Key, 
                                              richSelection.GetEntities(typeData.Key), 
                                              typeData.Value, 
                                              entityToActionDictionary, 
                                              progressTracker,
                                              ref queryRefreshIsRequired);

                    if (!_changeAttributeResult.Success)
                    {
                        break;
                    }
                }

                // Init runs after the loop because the step count depends on whether any entity
                // needed a query refresh. That gives 2 or 3 steps, the last always being the
                // plug-in refresh.
                progressTracker.Init(queryRefreshIsRequired ? 3 : 2);
                
                //Update the documents to reflect the change.
                RefreshController.EndUpdate(recipe, progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();

                if (queryRefreshIsRequired)
                {
                    recipe.RefreshQueries(CadProduct, progressTracker.CreateSubtracker());
                    progressTracker.FinishedItem();
                }
            }
            else
            {
                // Two steps: applying to the query, then refreshing the plug-in actions.
                progressTracker.Init(2);

                //There was a query in the selection- this is more complicated because we have to ensure document attributes
                //are not considered when executing this
                List<ICadCommandArgs> commandArgs = queryCmdArgs.GetActions(ECadCommandType.ChangeAttributes).ToList();

                foreach (KeyValuePair<DynamicObjectTypeId, ISetAttributesData> typeData in _userAttributeSettings.AllData)
                {
                    //Clone contents because we don't want to keep the actual CommandArgs, we want to create a new
                    //CmdArgs and set that on the document in case the document is in use while we're editing
                    ISetAttributesData clonedAttributeValues =
                       (ISetAttributesData)typeData.Value.Clone();

                    //Does the action have to be created, or can we update the attributes on the action that's already there?
                    IChangeAttributesCommandArgs cmdArgs = commandArgs.Cast<IChangeAttributesCommandArgs>().FirstOrDefault(x => x.ApplicableObjectTypeId == typeData.Key);
                    if (cmdArgs == null)
                    {
                        //If the clonedAttributes has info in it, create an action for them
                        bool shouldCreateAction = typeData.Value.AttributeValueCount > 0
                            || typeData.Value.DeletedAttributeCount > 0
                            || typeData.Value.DeleteAttributesMode == AttributeDeleteMode.AllAttributes;

                        if (shouldCreateAction)
                        {
                            cmdArgs = new ChangeAttributesCommandArgs("ChangeAttributesCmd")
                            {
                                ApplicableObjectTypeId = typeData.Key,
                                Settings = clonedAttributeValues
                            };

                            commandArgs.Add(cmdArgs);
                        }
                    }
                    else
                    {
                        //Avoid replacing the entire settings object instance so that when we execute again on an existing action,
                        //the values that were added to that existing action are saved
                        foreach (ModifiedAttributeValue val in clonedAttributeValues.AttributeValues)
                        {
                            cmdArgs.AddOrUpdateAttributeValue(val);
                        }

                        // The deleted-attribute list is replaced wholesale rather than merged, so
                        // attributes no longer marked as deleted stop being deleted.
                        cmdArgs.Settings.DeleteAttributesMode = clonedAttributeValues.DeleteAttributesMode;
                        cmdArgs.Settings.ClearDeletedAttributes();

                        foreach (LateBindingAttributeId attributeId in clonedAttributeValues.DeletedAttributes)
                        {
                            cmdArgs.Settings.AddOrUpdateDeletedAttribute(attributeId);
                        }
                    }
                }

                // Apply the change attributes command args and re-run any other actions in the query
                recipe.ApplyOrUpdateActionsOnQuery(queryCmdArgs, CadProduct, progressTracker.CreateSubtracker(), commandArgs.ToArray());
                progressTracker.FinishedItem();
            }

            // Refresh plugin actions
            recipe.RefreshPlugInActions(progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();
        }
        
        /// <summary>
        /// Processes entities in order and stops at the first failure. Entities before the failure
        /// keep their changes, and _changeAttributeResult holds the failing result.
        /// </summary>
        private void ApplyAttributesToEntities(DynamicObjectTypeId typeId,
                                               IEnumerable<ICadEntity> entities,
                                               ICloneable clonedAttributeValues,
                                               IDictionary<ICadEntity, ICadCommandArgs> entityToActionDictionary,
                                               ProgressTracker progressTracker,
                                               ref bool queryRefreshIsRequired)
        {
            foreach (ICadEntity dynEntity in entities)
            {
                if (dynEntity == null)
                {
                    continue;
                }

                _changeAttributeResult = SetAttributesOnSingleEntity(typeId,
                                                                     clonedAttributeValues,
                                                                     dynEntity,
                                                                     entityToActionDictionary,
                                                                     progressTracker,
                                                                     ref queryRefreshIsRequired);

                if (!_changeAttributeResult.Success)
                {
                    //If the result failed, don't apply to the other entities, there could have been a bad setting
                    return;
                }
            }
        }

        /// <summary>
        /// Creates or updates this entity's change-attributes action and regenerates it. An action
        /// left with nothing to set or delete is removed, and the result counts as success.
        /// </summary>
        private IScriptOutputArgs SetAttributesOnSingleEntity(DynamicObjectTypeId typeId,
                                                              ICloneable clonedAttributeValues,
                                                              ICadEntity dynEntity,
                                                              IDictionary<ICadEntity, ICadCommandArgs> entityToActionDictionary,
                                                              ProgressTracker progressTracker, 
                                                              ref bool queryRefreshIsRequired)
        {
            progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Changing attributes on entity '{0}'...", GetEntityNameForUser(dynEntity)));

            //make a copy because we might end up deleting/undeleting the entity, which could cause
            //appropriate attributes to get added/removed from our selected attribute collections
            ISetAttributesData currentAttributes = (ISetAttributesData)clonedAttributeValues.Clone();

            //This is a special case for handling 3D annotations.  We have to treat them as though they were in the other document
            //and ensure the value set on them makes sense.
            if (dynEntity is ICadGdtAnnotation && ((ICadGdtAnnotation)dynEntity).IsAnnotation3D)
            {
                //Extract the attribute settings we need for 3d annotations.
                ModifiedAttributeValue pubNameAttributeSetting = currentAttributes.AttributeValues.FirstOrDefault(x => x.AttributeId == StandardAttributeIds.SupplementalName);
                ModifiedAttributeValue colorAttributeSetting = currentAttributes.AttributeValues.FirstOrDefault(x => x.AttributeId == StandardAttributeIds.Color);

                //We need to unfortunately go back to the add annotations command and update the annotation itself,
                //because 3d annotations are not actually interacted with on the query in the ProductStructure.
                var cmdArgs = recipe.GetCommandArgByActionId(dynEntity.ActionId) as IAddAnnotationsCmdArgs;
                if (cmdArgs == null)
                {
                    // Reaching this means an annotation with no creating action in the recipe. The
                    // exception ends the whole command rather than skipping the entity.
                    throw new Exception("Unable to find the action that created an annotation- cannot change attributes of annotation " + dynEntity.Name);
                }

                //Determine whether supplemental name is included and if it is, change the Annotation3d.  Regenerate
                if (pubNameAttributeSetting != null)
                {
                    var pubName = (string)pubNameAttributeSetting.AttributeValue;
                    cmdArgs.Annotation3D.PublishedName = pubName;
                    recipe.RegenerateSingleArg(dynEntity.ActionId, new ProgressTracker());
                    currentAttributes.RemoveAttributeValueById(StandardAttributeIds.SupplementalName);
                }
                //Check for color and set its value as well
                if (colorAttributeSetting != null)
                {
                    // An unboxing cast, so the stored value must be a System.Drawing.Color or this
                    // throws.
                    var color = (Color)colorAttributeSetting.AttributeValue;
                    cmdArgs.Annotation3D.TextColor = color;
                    recipe.RegenerateSingleArg(dynEntity.ActionId, new ProgressTracker());
                    currentAttributes.RemoveAttributeValueById(StandardAttributeIds.Color);
                }
            }

            //If there's an action that refers to a specific dimension, we should update its attributes rather than adding an action.
            entityToActionDictionary.TryGetValue(dynEntity, out ICadCommandArgs existingActionOnThisEntity);
            IChangeAttributesCommandArgs changeAttributesArgs = existingActionOnThisEntity as IChangeAttributesCommandArgs;
            if (changeAttributesArgs == null)
            {
                changeAttributesArgs = new ChangeAttributesCommandArgs("ChangeAttributesCmd")
                {
                    ApplicableObjectTypeId = typeId,
                    Fingerprint = dynEntity.Fingerprint,
                    Settings = currentAttributes
                };
            }
            else
            {
                //Add in new attributes one at a time.  Avoid replacing the entire settings object instance
                //so that when we execute again on an existing action, the values that were
                //added to that existing action are saved
                foreach (ModifiedAttributeValue val in currentAttributes.AttributeValues)
                {
                    changeAttributesArgs.Settings.AddOrUpdateAttributeValue(val);
                }

                changeAttributesArgs.Settings.DeleteAttributesMode = currentAttributes.DeleteAttributesMode;
                changeAttributesArgs.Settings.ClearDeletedAttributes();
                foreach (LateBindingAttributeId attributeId in currentAttributes.DeletedAttributes)
                {
                    changeAttributesArgs.Settings.AddOrUpdateDeletedAttribute(attributeId);
                }
            }

            IScriptOutputArgs result;
            if (existingActionOnThisEntity != null)
            {
                // The old action is always removed before the updated one is regenerated, so the
                // entity never carries two change-attributes actions.
                recipe.FindFirstCommandWithName("ChangeAttributesCmd").RemoveCommandArgs(existingActionOnThisEntity);

                //When you remove an action, we may want to remove attributes associated with that action, such as
                //an action that applies tools going away should remove the tools from any associated object.
                //This check says we want to update the query, and the RefreshQueries function will remove the tools for us
                if (dynEntity.UndeleteAllAttributes())
                {
                    queryRefreshIsRequired = true;
                }
            }

            if (changeAttributesArgs.Settings.AttributeValueCount > 0
                || changeAttributesArgs.Settings.DeletedAttributeCount > 0
                || changeAttributesArgs.Settings.DeleteAttributesMode == AttributeDeleteMode.AllAttributes)
            {
                result = RefreshController.ModifyAndRegenerateWithoutCheckingForMatchingCommandArg(changeAttributesArgs, 
                                                                                                   null, 
                                                                                                   EStickerType.None, 
                                                                                                   ECadCommandType.ChangeAttributesOnEntity, 
                                                                                                   recipe);

                if (result.Success)
                {
                    // The map is updated only on success, so a later entity in the same run sees
                    // this action as existing.
                    entityToActionDictionary[dynEntity] = changeAttributesArgs;
                }
            }
            else
            {
                result = CoreScriptOutputArgs.SucceededArgs;
                entityToActionDictionary.Remove(dynEntity);
            }
            return result;
        }

        private static string GetEntityNameForUser(ICadEntity dynEntity)
        {
            return dynEntity.Name;
        }

        protected override void OnPostExecute(IUserInputService userInputService)
        {
            userInputService.HandlePostToolApply(_changeAttributeResult, true);
        }
        protected override void OnSelectionChanged()
        {
            UpdateCanExecute();
        }
    }
}
