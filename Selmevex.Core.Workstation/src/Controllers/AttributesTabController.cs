/*
 * Builds one attribute tab per dynamic object type (only the workspace type when showRoot is true,
 * every other standard type otherwise) and fills the active tab from the current selection, any
 * selected recipe query and existing change-attributes command arguments. The constructor creates
 * the view models and finds or registers the apply and clear commands. It wires view events into
 * an ISetAttributesDataWrapper held as a command-container variable, and it seeds that variable.
 * Update replaces the wrapper, shows or hides tabs and rebuilds the active tab through
 * UpdateActiveTab, UpdateAttributes and PopulateAttributeView; other tabs are rebuilt lazily when
 * they become active. User edits, delete-list changes and delete-mode changes all go back into the
 * wrapper, and raw values are cached in currentEditorValueMap for the custom editors.
 */
namespace Selmevex.Core.Workstation.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;

    using System.Linq;
    using System.Xml;
    using Selmevex.Core.Component.UI.Implementation.CommonControls;
    using Selmevex.Core.Component.UI.Implementation.DataObjects;
    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework;
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Documents.Script;
    using Selmevex.Core.Framework.DynamicObjectModel;
    using Selmevex.Core.Framework.Logging.Documents;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Workstation.Interfaces;
    using Selmevex.Core.Workstation.LegacyCommands;

    using MessageBox = System.Windows.Forms.MessageBox;

    [System.Reflection.Obfuscation(Exclude = true)]
    public class AttributesTabController : TransformationInspectorTabController
    {
        /// <summary>
        /// These display strings are the choices offered in every tab. They are also the values
        /// that ViewModelPropertyChanged maps back to AttributeDeleteMode and that UpdateDeleteMode
        /// writes, so each mode is identified by its constant on both sides.
        /// </summary>
        public const string DeleteListedAttributes = "Delete Listed Attributes";
        public const string DeleteAllExceptListedAttributes = "Delete All Except Listed Attributes";

        /// <summary>
        /// Text for the add-to-list button: "Delete" while the list names attributes to remove,
        /// "Preserve" when the list names the attributes to keep.
        /// </summary>
        private const string Delete = "Delete";
        private const string Preserve = "Preserve";

        private readonly IAttributeControlHost view;
        private readonly bool showRoot;
        private readonly Action<bool> changeToolVisibility;
        /// <summary>
        /// Maps an attribute's CLR data type to its row editor kind and optional numeric range. Any
        /// data type missing here is logged in PopulateAttributeView and falls back to the
        /// typeof(object) entry.
        /// </summary>
        private readonly Dictionary<Type, EditorRowProperties> typeEditorMap = new Dictionary<Type, EditorRowProperties>();

        /// <summary>
        /// Names the command-container variable behind InspectorAttributeSettings. The constructor
        /// switches it to "WorkspaceAttributeSettings" for any command instance name other than the
        /// inspector one, so every later read and write follows that choice.
        /// </summary>
        private readonly string attributeSettingsVariableName = "InspectorAttributeSettings";

        /// <summary>
        /// Raw attribute values per object type and attribute, as last shown. The grid only holds
        /// replacement text for tables, trees, XML and images, so ShowCustomAttributeEditor reads
        /// the real value from here. PopulateAttributeView clears one type's entries and refills
        /// them on each rebuild.
        /// </summary>
        private readonly MapMap<DynamicObjectTypeId, DynamicAttributeId, object> currentEditorValueMap = new MapMap<DynamicObjectTypeId, DynamicAttributeId, object>(10, 1000);

        /// <summary>
        /// The order of steps matters here. View models must be added before the view's
        /// ActiveAttributeViewModel is used, bindings are overridden before the commands are
        /// wrapped, and InitializeCommands runs last, only when this constructor registered a new
        /// change-attributes command.
        /// </summary>
        public AttributesTabController(
            IBasicSelection selection,
            ICadBaseController appController,
            IScriptDocument commandContainer,
            IAttributeControlHost view,
            string changeAttributesCommandInstanceName,
            bool showRoot,
            Action<bool> changeToolVisibility,
            IDynamicObjectTypeProvider dynamicObjectTypeFilter,
            MainWindowViewModel mainWindowViewModel)
            : base(selection, appController, commandContainer)
        {
            this.DynamicObjectTypeFilter = dynamicObjectTypeFilter;
            // Ranges are stored as decimal min and max for the row editor. For example, byte gets
            // 0 to 255 and sbyte gets -128 to 127, while double and float rows get no bounds at
            // all.
            this.typeEditorMap.Add(typeof(bool), new EditorRowProperties(SelmevexSpecialEditorType.BoolList));
            this.typeEditorMap.Add(typeof(byte), new EditorRowProperties(SelmevexSpecialEditorType.Integer, 0, 255));
            this.typeEditorMap.Add(typeof(sbyte), new EditorRowProperties(SelmevexSpecialEditorType.Integer, -128, 127));
            this.typeEditorMap.Add(typeof(char), new EditorRowProperties(SelmevexSpecialEditorType.General));
            this.typeEditorMap.Add(typeof(decimal), new EditorRowProperties(SelmevexSpecialEditorType.Double, decimal.MinValue, decimal.MaxValue));
            this.typeEditorMap.Add(typeof(double), new EditorRowProperties(SelmevexSpecialEditorType.Double));
            this.typeEditorMap.Add(typeof(float), new EditorRowProperties(SelmevexSpecialEditorType.Double));
            this.typeEditorMap.Add(typeof(int), new EditorRowProperties(SelmevexSpecialEditorType.Integer, int.MinValue, int.MaxValue));
            this.typeEditorMap.Add(typeof(uint), new EditorRowProperties(SelmevexSpecialEditorType.Integer, 0, uint.MaxValue));
            this.typeEditorMap.Add(typeof(long), new EditorRowProperties(SelmevexSpecialEditorType.Integer, long.MinValue, long.MaxValue));
            this.typeEditorMap.Add(typeof(ulong), new EditorRowProperties(SelmevexSpecialEditorType.Integer, 0, ulong.MaxValue));
            this.typeEditorMap.Add(typeof(short), new EditorRowProperties(SelmevexSpecialEditorType.Integer, short.MinValue, short.MaxValue));
            this.typeEditorMap.Add(typeof(ushort), new EditorRowProperties(SelmevexSpecialEditorType.Integer, 0, ushort.MaxValue));
            this.typeEditorMap.Add(typeof(string), new EditorRowProperties(SelmevexSpecialEditorType.General));
            this.typeEditorMap.Add(typeof(object), new EditorRowProperties(SelmevexSpecialEditorType.General));
            this.typeEditorMap.Add(typeof(Color), new EditorRowProperties(SelmevexSpecialEditorType.Color));
            this.typeEditorMap.Add(typeof(DateTime), new EditorRowProperties(SelmevexSpecialEditorType.DateTime));

            this.view = view;
            this.showRoot = showRoot;
            this.changeToolVisibility = changeToolVisibility;

            IEnumerable<IDynamicObjectType> objectTypes;
            // Without showRoot, every standard type except the workspace gets a tab; with
            // showRoot, only the workspace does, so the two kinds of host never show the same tab.
            if (!showRoot)
            {
                objectTypes = StandardDynamicObjectTypes.AllTypes.Where(t => t != StandardDynamicObjectTypes.WorkspaceType);
            }
            else
            {
                objectTypes = new[] { StandardDynamicObjectTypes.WorkspaceType };
            }

            foreach (var type in objectTypes)
            {
                // A view model is keyed by the numeric id of its type. Later methods map it back
                // with AllTypes.First(t => t.Id.Id == ObjectTypeId), which throws if no standard
                // type matches.
                var viewModel = new AttributeViewModel(type.Id.Id, type.DisplayName);
                // Each lambda captures the viewModel declared in this iteration, so every callback
                // acts on its own tab.
                viewModel.RemoveAttributeFromAttributesList = da => this.RemoveAttributeFromAttributesList(viewModel, da);
                viewModel.AddToDeleteList = () => this.AddToDeleteList(viewModel);
                viewModel.DeleteAttributesActionTypes.Add(DeleteListedAttributes);
                viewModel.DeleteAttributesActionTypes.Add(DeleteAllExceptListedAttributes);
                // A new tab starts in listed mode with "Delete" button text, the same pair
                // ViewModelPropertyChanged would derive for that choice.
                viewModel.SelectedDeleteAttributesActionType = DeleteListedAttributes;
                viewModel.AddToListText = Delete;
                // PropertyChanged drives two things: delete-mode changes written to the settings
                // and attribute selection for the delete-list name box.
                viewModel.PropertyChanged += (sender, args) => this.ViewModelPropertyChanged(viewModel, args.PropertyName);
                viewModel.AllowTypingCommand = new DumbCommand(() => this.AllowTyping(viewModel));
                // The field name raised here is the attribute id's string form, because
                // PopulateAttributeView uses attributeDef.Id.ToString() as the row's field name.
                viewModel.AttributeModified += (fieldName, value) => this.AddEditedValueToSettings(viewModel, fieldName, value);
                view.AddViewModel(viewModel);
            }

            // An existing command instance with this name is reused. Only a newly registered one
            // sets the flag that makes the constructor call InitializeCommands at the end.
            var addedNewChangeAttributesCmd = false;
            ICommand changeAttributesCmd;
            if (appController.GetCommandInstanceFromCommandContainer(changeAttributesCommandInstanceName) != null)
            {
                changeAttributesCmd = appController.GetCommandInstanceFromCommandContainer(changeAttributesCommandInstanceName);
            }
            else
            {
                var changeAttributesCommandPrototype = new ApplyChangeAttributesCommand(mainWindowViewModel);
                changeAttributesCmd = appController.AddCommandToCommandContainer(changeAttributesCommandPrototype, changeAttributesCommandInstanceName);
                addedNewChangeAttributesCmd = true;
            }

            // Any instance name other than the inspector one is treated as the workspace case. The
            // command's Selection and UIAttributeSettings inputs are rebound to RootSelection and
            // WorkspaceAttributeSettings, and this controller switches its settings variable to
            // match, so edits land where the command reads them.
            if (changeAttributesCommandInstanceName != "Trans_Inspector_ApplyChangeAttributes")
            {
                commandContainer.SetVariable("RootSelection", selection);
                this.attributeSettingsVariableName = "WorkspaceAttributeSettings";
                commandContainer.OverrideBinding(changeAttributesCmd, "Selection", "RootSelection");
                commandContainer.OverrideBinding(changeAttributesCmd, "UIAttributeSettings", "WorkspaceAttributeSettings");
                commandContainer.ForceVariableRefresh("RootSelection");
            }

            // Views that support clearing get Accept and Clear-all commands on the active view
            // model, and both close the view after running. Other views only bind the apply
            // button. This branch needs ActiveAttributeViewModel to be non-null at this point.
            if (this.view.SupportsClearAction)
            {
                // The clear command is shared under a fixed instance name and registered only when
                // missing. Its AllowRoot input is bound to the variable named "True", which is
                // refreshed along with RootSelection.
                var clearCommand = appController.GetCommandInstanceFromCommandContainer("Trans_Workspace_ClearChangeAttributesAction")
                                    ?? appController.AddCommandToCommandContainer(new ClearChangeAttributesCommand(mainWindowViewModel), "Trans_Workspace_ClearChangeAttributesAction");
                commandContainer.SetVariable("RootSelection", selection);
                commandContainer.OverrideBinding(clearCommand, "Selection", "RootSelection");
                commandContainer.OverrideBinding(clearCommand, "AllowRoot", "True");
                commandContainer.ForceVariableRefresh("RootSelection");
                commandContainer.ForceVariableRefresh("True");

                this.view.ActiveAttributeViewModel.AcceptChangesCommand = new CoreCommandWrapper(commandContainer, changeAttributesCmd, view.Dispatcher)
                    { PostExecuteAction = view.Close };
                this.view.ActiveAttributeViewModel.ClearAllChangesCommand = new CoreCommandWrapper(commandContainer, clearCommand, view.Dispatcher)
                    { PostExecuteAction = view.Close };
            }
            else
            {
                this.view.BindApplyButton(new CoreCommandWrapper(commandContainer, changeAttributesCmd, this.view.Dispatcher));
            }

            // Both settings variables get fresh empty wrappers, whichever name this controller
            // uses, so InspectorAttributeSettings returns a wrapper before the first Update.
            appController.SetVariableInCommandContainer("WorkspaceAttributeSettings", new SetAttributesDataWrapper());
            appController.SetVariableInCommandContainer("InspectorAttributeSettings", new SetAttributesDataWrapper());

            // Switching tabs does not force a rebuild; UpdateActiveTab only rebuilds the new tab
            // if the last Update marked it NeedsUpdate.
            this.view.ActiveAttributeViewChanged += (sender1, e1) => this.UpdateActiveTab(this.CurrentSelection);
            // After an "UpdateQuery" command runs, HandleCommandExecuted refreshes the tabs, but
            // only while this tab controller is active.
            commandContainer.CommandExecuted += this.HandleCommandExecuted;

            if (addedNewChangeAttributesCmd)
            {
                commandContainer.InitializeCommands();
            }
        }

        private IDynamicObjectTypeProvider DynamicObjectTypeFilter { get; }

        public override ECadCommandType TabCommandType => ECadCommandType.ChangeAttributesCmd;

        /// <summary>
        /// Switches the selected row to a free-text General editor for a single rebuild. The flag
        /// is set, Update repopulates (PopulateAttributeView checks AllowTypingForFieldName last),
        /// and then the flag is cleared so the next rebuild restores the normal editor. Update also
        /// replaces the settings wrapper with a new empty one.
        /// </summary>
        private void AllowTyping(AttributeViewModel viewModel)
        {
            viewModel.AllowTypingForFieldName = viewModel.SelectedFieldName;
            viewModel.NeedsUpdate = true;
            this.Update(this.CurrentSelection);
            viewModel.AllowTypingForFieldName = null;
        }

        private void ViewModelPropertyChanged(AttributeViewModel viewModel, string propertyName)
        {
            // Maps the chosen display string to a mode. Any other value, including the null that
            // UpdateDeleteMode sets on a conflict, becomes DoNotDelete.
            if (propertyName == nameof(AttributeViewModel.SelectedDeleteAttributesActionType))
            {
                AttributeDeleteMode deleteMode;
                if (viewModel.SelectedDeleteAttributesActionType == DeleteListedAttributes)
                {
                    deleteMode = AttributeDeleteMode.DeleteListed;
                }
                else if (viewModel.SelectedDeleteAttributesActionType == DeleteAllExceptListedAttributes)
                {
                    deleteMode = AttributeDeleteMode.DeleteAllExceptListed;
                }
                else
                {
                    deleteMode = AttributeDeleteMode.DoNotDelete;
                }

                // The button reads "Preserve" only in all-except mode; both the listed mode and
                // DoNotDelete show "Delete".
                viewModel.AddToListText = deleteMode == AttributeDeleteMode.DeleteAllExceptListed ? Preserve : Delete;
                this.InspectorAttributeSettings.SetAttributeDeleteMode(StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == viewModel.ObjectTypeId).Id, deleteMode);
            }
            else if (propertyName == nameof(AttributeViewModel.SelectedFieldName))
            {
                this.HandleAttributeSelected(viewModel);
            }
        }

        /// <summary>
        /// Adds the attribute named in the editable name box, not necessarily the selected one. An
        /// empty name does nothing. A typed name that differs from the selection, or has no
        /// selection, becomes an entry with InvalidId, which GetLateBindingAttributeId later
        /// resolves by name. An entry already listed with the same name and id is skipped.
        /// </summary>
        private void AddToDeleteList(AttributeViewModel viewModel)
        {
            var attribute = viewModel.SelectedAttribute;
            var selectedAttributeName = viewModel.EditableAttributeName;
            if (string.IsNullOrEmpty(selectedAttributeName))
            {
                return;
            }

            if (attribute == null || selectedAttributeName != attribute.Name)
            {
                attribute = new DisplayedAttribute(DynamicAttributeId.InvalidId, selectedAttributeName, viewModel);
            }

            if (viewModel.DeleteList.Any(da => da.Name == attribute.Name && da.AttributeId == attribute.AttributeId))
            {
                return;
            }

            this.AddToDeleteList(viewModel, attribute);
        }

        /// <summary>
        /// Writes to both the view's delete list and the settings. UpdateAttributes also calls this
        /// overload directly to restore a shared delete list, without any duplicate check.
        /// </summary>
        private void AddToDeleteList(AttributeViewModel viewModel, DisplayedAttribute attribute)
        {
            viewModel.DeleteList.Add(attribute);
            var objectTypeId = StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == viewModel.ObjectTypeId).Id;
            this.InspectorAttributeSettings.AddDeletedAttribute(objectTypeId, GetLateBindingAttributeId(attribute, objectTypeId));
        }

        /// <summary>
        /// Derives the late-binding id the same way AddToDeleteList does, so the removal is made in
        /// the same terms as the entry that was stored.
        /// </summary>
        private void RemoveAttributeFromAttributesList(AttributeViewModel viewModel, DisplayedAttribute attribute)
        {
            viewModel.DeleteList.Remove(attribute);
            var objectTypeId = StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == viewModel.ObjectTypeId).Id;
            this.InspectorAttributeSettings.RemoveDeletedAttribute(objectTypeId, GetLateBindingAttributeId(attribute, objectTypeId));
        }

        /// <summary>
        /// A known attribute id is wrapped as it stands. InvalidId, meaning a name the user typed,
        /// is resolved from the object type and the name instead.
        /// </summary>
        private static LateBindingAttributeId GetLateBindingAttributeId(DisplayedAttribute attribute, DynamicObjectTypeId objectTypeId)
        {
            return attribute.AttributeId != DynamicAttributeId.InvalidId
                ? new LateBindingAttributeId(attribute.AttributeId)
                : LateBindingAttributeIdResolver.CreateLateBindingAttributeId(objectTypeId, attribute.Name);
        }

        private void HandleCommandExecuted(object sender, CommandExecuteEventArgs e)
        {
            if (e.CommandName == "UpdateQuery" && this.IsActive)
            {
                this.Update(this.CurrentSelection);
            }
        }

        /// <summary>
        /// The field name is parsed back into an attribute id; an unparseable name gives InvalidId.
        /// The data type comes through null-conditional lookups, so it is null when the type or
        /// attribute is not found.
        /// </summary>
        private void AddEditedValueToSettings(AttributeViewModel viewModel, string fieldName, object value)
        {
            var objectTypeId = StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == viewModel.ObjectTypeId).Id;
            var attributeId = GetAttributeIdFromFieldName(fieldName);
            var attributeDataType = GetAttributeDataType(objectTypeId, attributeId);
            this.InspectorAttributeSettings.AddOrUpdateAttributeValue(
                objectTypeId,
                new ModifiedAttributeValue(attributeId, attributeDataType, value));
        }

        private static Type GetAttributeDataType(DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId)
        {
            return StandardDynamicObjectTypes.TypeById(objectTypeId)?.GetAttribute(attributeId)?.DataType;
        }

        /// <summary>
        /// Every access goes through the command container under the current variable name, and the
        /// setter replaces the whole wrapper rather than changing its contents.
        /// </summary>
        private ISetAttributesDataWrapper InspectorAttributeSettings
        {
            get => this.appController.GetVariableFromCommandContainer<ISetAttributesDataWrapper>(this.attributeSettingsVariableName);
            set => this.appController.SetVariableInCommandContainer(this.attributeSettingsVariableName, value);
        }

        /// <summary>
        /// A 1x1 placeholder recorded in place of DocumentPageImage values in
        /// InitializeAttributeValues, so that attribute is never read from the object there.
        /// </summary>
        private static readonly Bitmap BogusBitmap = new Bitmap(1, 1);

        /// <summary>
        /// Seeds one combiner per own attribute of the type from the first object of the selection.
        /// A null object leaves the dictionary untouched; the caller still treats that as seeded,
        /// so its map stays empty.
        /// </summary>
        private static void InitializeAttributeValues(IDictionary<IDynamicAttributeType, SettingsCombiner> attributes, IDynamicObject dynamicObject, IDynamicObjectType objectType)
        {
            if (dynamicObject == null)
            {
                return;
            }

            foreach (var attribute in objectType.OwnAttributes)
            {
                if (!attributes.ContainsKey(attribute))
                {
                    // A combiner is created only when the attribute has none yet; the value is
                    // then fed to it, and that is the state HasConflict and GetValue report later.
                    attributes[attribute] = SettingsCombiner.CreateNewCombiner
                        .WithField("Value", typeof(object));
                }

                var attributeValue = attribute.Id == StandardAttributeIds.DocumentPageImage ? BogusBitmap : dynamicObject.GetAttributeValue(attribute.Id);
                attributes[attribute].ProcessFieldValue("Value", attributeValue);
            }
        }

        /// <summary>
        /// Swaps bulky values for a short label in the grid. For example, any non-null DataTable
        /// shows "Table Definition". Null stays null, and any type not listed is shown as it is;
        /// the raw value is cached separately by SetEditorValue.
        /// </summary>
        private static object GetDisplayedValueReplacement(Type dataType, object attributeValue)
        {
            if (attributeValue == null)
            {
                return null;
            }

            if (dataType == typeof(DataTable))
            {
                return "Table Definition";
            }

            if (dataType == typeof(SimpleTree))
            {
                return "Tree Definition";
            }

            if (dataType == typeof(XmlDocument))
            {
                return "XML Document";
            }

            if (dataType == typeof(Bitmap))
            {
                return "Image Representation";
            }

            return attributeValue;
        }

        /// <summary>
        /// Feeds one more object's values into each combiner and removes the attributes whose
        /// combiner now reports a conflict. Removal only changes the dictionary passed in. In
        /// UpdateAttributes that dictionary is the copy originalAttributesMap, so a conflicted
        /// attribute stops being updated but still appears in attributes for display. Attributes
        /// listed in doNotUpdateAttributes are skipped, so values set by query actions are not
        /// compared against object values.
        /// </summary>
        private static void UpdateAttributeValues(
            Dictionary<IDynamicAttributeType, SettingsCombiner> unconflictedAttributes,
            IDynamicObject dynamicObject,
            Dictionary<DynamicAttributeId, bool> doNotUpdateAttributes)
        {
            List<IDynamicAttributeType> conflictFieldAttributes = null;
            foreach (var entry in unconflictedAttributes)
            {
                if (doNotUpdateAttributes != null && doNotUpdateAttributes.ContainsKey(entry.Key.Id))
                {
                    continue;
                }

                entry.Value.ProcessFieldValue("Value", dynamicObject.GetAttributeValue(entry.Key.Id));
                if (entry.Value.HasConflict("Value"))
                {
                    if (conflictFieldAttributes == null)
                    {
                        conflictFieldAttributes = new List<IDynamicAttributeType>(100);
                    }

                    conflictFieldAttributes.Add(entry.Key);
                }
            }

            // Removal happens after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            if (conflictFieldAttributes != null)
            {
                foreach (var attribute in conflictFieldAttributes)
                {
                    unconflictedAttributes.Remove(attribute);
                }
            }
        }

        /// <summary>
        /// Rebuilds every row of one tab in sorted order. It keeps the scroll position by saving
        /// TopDisplayedRowIndex before ClearRows and restoring it afterwards.
        /// </summary>
        private void PopulateAttributeView(
            IEnumerable<KeyValuePair<IDynamicAttributeType, SettingsCombiner>> attributes,
            AttributeViewModel viewModel,
            IDictionary<DynamicAttributeId, bool> modifiedAttributes,
            bool skipNullValues,
            IDictionary<DynamicAttributeId, bool> deletedAttributes)
        {
            // Drops this type's cached values first, so the custom editor never sees a value from
            // an earlier selection.
            this.currentEditorValueMap.Clear(StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == viewModel.ObjectTypeId).Id);

            // The rows are sorted on a copy, which leaves the caller's dictionary untouched.
            var attributesToAdd = new List<KeyValuePair<IDynamicAttributeType, SettingsCombiner>>(attributes);
            attributesToAdd.Sort(CompareAttributesByConnectorNameAndOrder);

            viewModel.PreserveScrollInfo?.Invoke();
            var topIndex = viewModel.TopDisplayedRowIndex;
            viewModel.ClearRows();
            foreach (var pair in attributesToAdd)
            {
                var attributeDef = pair.Key;
                var combiner = pair.Value;

                var connectorName = attributeDef.DataConnector.DisplayName;
                // The names are derived from the attribute definition. A display name "Part
                // Number" gives "PartNumber", while fieldName is the id's string form that
                // GetAttributeIdFromFieldName parses back.
                var attrFieldName = attributeDef.DisplayName.Replace(" ", string.Empty);
                var shortAttributeName = attributeDef.ShortDisplayName;
                var fieldName = attributeDef.Id.ToString();
                var attributeValue = combiner.GetValue<object>("Value", null);
                // With skipNullValues, which is true only when no query is selected, a row is
                // skipped only for the attribute whose numeric id equals ImportedAttributeIdBase,
                // and only when its value is null and not conflicted.
                if (skipNullValues && attributeValue == null && attributeDef.Id.Id == DynamicAttributeId.ImportedAttributeIdBase && !combiner.HasConflict("Value"))
                {
                    continue;
                }

                var isModified = modifiedAttributes.ContainsKey(attributeDef.Id);
                // An attribute counts as deleted only if the map holds true for it; an entry that
                // is false or missing means not deleted.
                var isDeleted = deletedAttributes.ContainsKey(attributeDef.Id) && deletedAttributes[attributeDef.Id];
                var displayedValue = GetDisplayedValueReplacement(attributeDef.DataType, attributeValue);
                SelmevexSpecialEditorType editorType;
                decimal? min = null;
                decimal? max = null;
                var isReadOnly = attributeDef.IsReadOnly;
                List<object> enumeratedValues = null;

                DumbCommand editCommand;
                // Attributes with a custom widget get the Custom editor and no min or max.
                if (attributeDef.UserInterfaceWidget != null)
                {
                    editorType = SelmevexSpecialEditorType.Custom;
                }
                else
                {
                    EditorRowProperties editorProps;
                    this.typeEditorMap.TryGetValue(attributeDef.DataType, out editorProps);
                    // An unmapped data type is logged and shown with the General editor from the
                    // typeof(object) entry.
                    if (editorProps == null)
                    {
                        LoggingDocument.LogError($"Editor properties not found for attribute '{attributeDef.DisplayName}', datatype '{attributeDef.DataType}.");
                        editorProps = this.typeEditorMap[typeof(object)];
                    }

                    var attributePossibleValues = attributeDef.PossibleEnumeratedValues;
                    // Enumerated values override the type's editor: a strict enumeration gets
                    // StrictList and any other gets List. The min and max still come from the type
                    // entry.
                    if (attributePossibleValues != null)
                    {
                        editorType = attributeDef.IsStrictEnumeration ? SelmevexSpecialEditorType.StrictList : SelmevexSpecialEditorType.List;
                        enumeratedValues = new List<object>(attributePossibleValues.Count);
                        enumeratedValues.AddRange(attributePossibleValues);
                    }
                    else
                    {
                        editorType = editorProps.EditorType;
                    }

                    min = editorProps.MinValue;
                    max = editorProps.MaxValue;
                }

                // This check runs after the other editor choices, so a one-shot AllowTyping
                // request wins even over Custom and list editors.
                if (viewModel.AllowTypingForFieldName == fieldName)
                {
                    editorType = SelmevexSpecialEditorType.General;
                }

                // Each row's command captures its own fieldName. ShowAttributeDetailEditor only
                // opens something for attributes that have a widget.
                editCommand = new DumbCommand(() => this.ShowAttributeDetailEditor(viewModel, fieldName));

                viewModel.AddEditorRow(
                    connectorName, attrFieldName, shortAttributeName, fieldName, editorType, isReadOnly, min, max, attributeDef.DataType,
                    isModified, enumeratedValues, isDeleted, displayedValue, editCommand);

                // Caches the raw combined value, not the display replacement, for
                // ShowCustomAttributeEditor.
                this.SetEditorValue(
                    StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == viewModel.ObjectTypeId).Id, attributeDef.Id, attributeValue);
            }

            viewModel.TopDisplayedRowIndex = topIndex;
        }

        /// <summary>
        /// Ordering used by PopulateAttributeView. ProjectDescription comes first. Rows from the
        /// Standard connector come before any other connector, and other connectors sort by display
        /// name in the current culture. Within the Imported connector, rows sort by attribute
        /// display name ignoring case; within any other connector, by SortIndex. For example,
        /// SortIndex 3 against 7 gives -4, so the first row comes before the second.
        /// </summary>
        public static int CompareAttributesByConnectorNameAndOrder(KeyValuePair<IDynamicAttributeType, SettingsCombiner> x, KeyValuePair<IDynamicAttributeType, SettingsCombiner> y)
        {
            IDynamicAttributeType xDataDef = x.Key;
            IDynamicAttributeType yDataDef = y.Key;
            if (xDataDef.Id == StandardAttributeIds.ProjectDescription && yDataDef.Id != StandardAttributeIds.ProjectDescription)
            {
                return -1;
            }

            if (yDataDef.Id == StandardAttributeIds.ProjectDescription && xDataDef.Id != StandardAttributeIds.ProjectDescription)
            {
                return 1;
            }

            IAttributeDataConnector xConnector = xDataDef.DataConnector;
            IAttributeDataConnector yConnector = yDataDef.DataConnector;
            // Connectors are compared as references here; different connector objects fall through
            // to the Standard check and then to the name comparison.
            if (xConnector != yConnector)
            {
                if (xConnector.Id == KnownDataConnectorIds.Standard && yConnector.Id != KnownDataConnectorIds.Standard)
                {
                    return -1;
                }

                if (yConnector.Id == KnownDataConnectorIds.Standard && xConnector.Id != KnownDataConnectorIds.Standard)
                {
                    return 1;
                }

                return string.Compare(xConnector.DisplayName, yConnector.DisplayName, StringComparison.CurrentCulture);
            }

            if (xConnector.Id == KnownDataConnectorIds.Imported)
            {
                return string.Compare(xDataDef.DisplayName, yDataDef.DisplayName, StringComparison.CurrentCultureIgnoreCase);
            }

            var attr1DataDef = xConnector.GetSupportedAttribute(xDataDef.Id);
            var attr2DataDef = yConnector.GetSupportedAttribute(yDataDef.Id);
            var sortResult = attr1DataDef.SortIndex - attr2DataDef.SortIndex;
            return sortResult;
        }

        /// <summary>
        /// Fills the delete-list name box from the selected row. The field name is looked up on
        /// this tab's type; an unknown or unparseable one clears both the selection and the typed
        /// name.
        /// </summary>
        private void HandleAttributeSelected(AttributeViewModel viewModel)
        {
            var attributeId = GetAttributeIdFromFieldName(viewModel.SelectedFieldName);
            var attributeType = StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == viewModel.ObjectTypeId).GetAttribute(attributeId);
            if (attributeType != null)
            {
                viewModel.SelectedAttribute = new DisplayedAttribute(attributeId, attributeType.DisplayName, viewModel);
                viewModel.EditableAttributeName = attributeType.DisplayName;
            }
            else
            {
                viewModel.SelectedAttribute = null;
                viewModel.EditableAttributeName = null;
            }
        }

        /// <summary>
        /// Opens a detail editor only for attributes that have a UserInterfaceWidget. Rows for
        /// other attributes do nothing.
        /// </summary>
        private void ShowAttributeDetailEditor(AttributeViewModel viewModel, string fieldName)
        {
            var objectTypeId = StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == viewModel.ObjectTypeId).Id;
            var attributeId = GetAttributeIdFromFieldName(fieldName);
            var attributeType = StandardDynamicObjectTypes.TypeById(objectTypeId).GetAttribute(attributeId);
            if (attributeType?.UserInterfaceWidget != null)
            {
                this.ShowCustomAttributeEditor(objectTypeId, attributeType);
            }
        }

        private void ShowCustomAttributeEditor(DynamicObjectTypeId objectTypeId, IDynamicAttributeType attributeType)
        {
            // The widget type must have a public parameterless constructor and implement
            // ISelmevexCustomAttributeEditor, or this line throws.
            var editorControl = (ISelmevexCustomAttributeEditor)Activator.CreateInstance(CommonUiWidgetMapper.GetWidgetType(attributeType.UserInterfaceWidget));
            // The editor starts from the cached raw value. Only a committed dialog on a writable
            // attribute updates both the settings and the cache, so reopening the editor shows the
            // new value.
            var attributeId = attributeType.Id;
            editorControl.AttributeValue = this.GetEditorValue(objectTypeId, attributeId);
            var success = this.DisplayCustomEditor(
                               $"{attributeType.DataConnector.DisplayName} '{attributeType.ShortDisplayName}' Attribute",
                               editorControl,
                               attributeType.IsReadOnly);
            if (!attributeType.IsReadOnly & success)
            {
                this.InspectorAttributeSettings.AddOrUpdateAttributeValue(objectTypeId, new ModifiedAttributeValue(attributeId, attributeType.DataType, editorControl.AttributeValue));
                this.SetEditorValue(objectTypeId, attributeId, editorControl.AttributeValue);
            }
        }

        /// <summary>
        /// Shows the editor modally inside a CustomControlViewer, passing the read-only flag to
        /// both the form and the control, and returns the form's CommitChanges flag.
        /// </summary>
        private bool DisplayCustomEditor(string caption, ISelmevexCustomAttributeEditor control, bool isReadOnly)
        {
            if (!(control is System.Windows.Forms.Control))
            {
                MessageBox.Show("Error:  the custom editor is not a Windows.Forms.Control.");
            }

            var form = new CustomControlViewer { Caption = caption, IsReadOnly = isReadOnly };
            control.IsReadOnly = isReadOnly;
            form.CustomControl = (System.Windows.Forms.Control)control;
            form.ShowDialog();
            return form.CommitChanges;
        }

        private object GetEditorValue(DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId)
        {
            return this.currentEditorValueMap[objectTypeId, attributeId];
        }

        private void SetEditorValue(DynamicObjectTypeId objectTypeId, DynamicAttributeId attributeId, object attributeValue)
        {
            this.currentEditorValueMap[objectTypeId, attributeId] = attributeValue;
        }

        /// <summary>
        /// A null or empty name, or any exception from the DynamicAttributeId constructor, gives
        /// InvalidId rather than an error.
        /// </summary>
        private static DynamicAttributeId GetAttributeIdFromFieldName(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
            {
                return DynamicAttributeId.InvalidId;
            }

            try
            {
                return new DynamicAttributeId(fieldName);
            }
            catch (Exception)
            {
                return DynamicAttributeId.InvalidId;
            }
        }

        /// <summary>
        /// Merges values, modified flags, deleted flags, the delete mode and the delete list for
        /// one type across every selected object and any query actions, then rebuilds the tab. The
        /// delete list is shown only when every source produced the same list.
        /// </summary>
        private void UpdateAttributes(
            IEnumerable<ICadEntity> entities,
            AttributeViewModel viewModel,
            IDynamicObjectType objectType,
            ICadFingerprintBasedCmd attributesCmd,
            IQueryCmdArgs queryArgs)
        {
            // allowRoot stays true only while each object after the first is non-null and there
            // are attributes left to compare. Once false, later objects and query results no
            // longer update any values.
            var allowRoot = true;
            var hasValues = false;
            var attributes = new Dictionary<IDynamicAttributeType, SettingsCombiner>();
            var originalAttributesMap = new Dictionary<IDynamicAttributeType, SettingsCombiner>();
            var modifiedAttributesMap = new Dictionary<DynamicAttributeId, bool>();
            var deletedAttributesMap = new Dictionary<DynamicAttributeId, bool>();
            var queriedAttributes = new Dictionary<DynamicAttributeId, bool>();
            var product = this.appController.CadProduct;

            // The view's list is emptied first and refilled at the end only when no conflict was
            // found.
            viewModel.DeleteList.Clear();

            var deleteListConflict = false;
            List<DisplayedAttribute> deleteList = null;

            // A single-field combiner collects the delete mode from every command argument; a
            // conflict there makes UpdateDeleteMode clear the selection.
            var deleteModeCombiner = SettingsCombiner.CreateNewCombiner.WithField("D", typeof(AttributeDeleteMode));
            // With a query, one combiner per own attribute is seeded from the query's actions for
            // this type, and it holds a value only where an action set one. When several actions
            // set the same attribute, the last one wins. hasValues then sends every object
            // straight to the merge path.
            if (queryArgs != null)
            {
                var queryAddedAttributes = queryArgs.GetActions(ECadCommandType.ChangeAttributesCmd)
                    .OfType<IChangeAttributesCommandArgs>()
                    .Where(a => a.ApplicableObjectTypeId == objectType.Id);
                var queryAddedAttributesWithValues = new Dictionary<DynamicAttributeId, object>();
                foreach (var addedAttribute in queryAddedAttributes)
                {
                    foreach (var modifiedAttribute in addedAttribute.AttributeValues)
                    {
                        queryAddedAttributesWithValues[modifiedAttribute.AttributeId] = modifiedAttribute.AttributeValue;
                        queriedAttributes[modifiedAttribute.AttributeId] = true;
                    }
                }

                foreach (var curAttribute in objectType.OwnAttributes)
                {
                    var attributeCombiner = SettingsCombiner.CreateNewCombiner.WithField("Value", typeof(object));
                    if (queryAddedAttributesWithValues.ContainsKey(curAttribute.Id))
                    {
                        attributeCombiner.ProcessFieldValue(
                            "Value", queryAddedAttributesWithValues[curAttribute.Id]);
                    }

                    attributes.Add(curAttribute, attributeCombiner);
                }

                // A snapshot of the entries that shares their combiners, so UpdateAttributeValues
                // can drop conflicted keys from the copy without touching attributes.
                originalAttributesMap = new Dictionary<IDynamicAttributeType, SettingsCombiner>(attributes);
                hasValues = true;
            }

            foreach (var entity in entities)
            {
                if (!hasValues)
                {
                    InitializeAttributeValues(attributes, entity, objectType);
                    originalAttributesMap = new Dictionary<IDynamicAttributeType, SettingsCombiner>(attributes);
                    hasValues = true;
                }
                else if (allowRoot)
                {
                    // A null object or an empty snapshot (for example after a null first object)
                    // switches merging off for the rest of the loop.
                    if (entity != null && originalAttributesMap.Count > 0)
                    {
                        UpdateAttributeValues(originalAttributesMap, entity, null);
                    }
                    else
                    {
                        allowRoot = false;
                    }
                }

                // Collects this object's delete entries so they can be compared with the previous
                // object's list.
                var deleteListNextEntity = new List<DisplayedAttribute>();
                if (entity != null)
                {
                    foreach (var attributeId in entity.DeletedAttributeIds)
                    {
                        deletedAttributesMap[attributeId] = true;
                    }

                    if (attributesCmd != null)
                    {
                        // Only command arguments aimed at this object type count. Each attribute
                        // they set is marked modified, and each argument contributes its delete
                        // mode.
                        var commandArgs = attributesCmd.GetCommandArgsForEntity(entity, product).OfType<IChangeAttributesCommandArgs>().Where(a => a.ApplicableObjectTypeId == objectType.Id);
                        foreach (var args in commandArgs)
                        {
                            foreach (var modifiedAttribute in args.AttributeValues)
                            {
                                modifiedAttributesMap[modifiedAttribute.AttributeId] = true;
                            }

                            deleteModeCombiner.ProcessFieldValue("D", args.Settings.DeleteAttributesMode);

                            if (!deleteListConflict)
                            {
                                UpdateDeleteList(objectType, viewModel, deleteListNextEntity, args.DeletedAttributes);
                            }
                        }
                    }
                }

                // Runs for null objects too, which contribute an empty list. For example, [A],
                // then [A], then [] ends in a conflict.
                CheckForDeleteListConflict(ref deleteListConflict, deleteListNextEntity, ref deleteList);
            }

            if (queryArgs != null)
            {
                if (allowRoot)
                {
                    // Objects matched by the query are merged too, skipping the attributes that
                    // query actions already set. Results the converter turns into null are
                    // dropped.
                    var productSearcher = new ProductSearcher(this.appController.CadDocument, true, false);
                    var converter = new EntityConverter(objectType.Id);
                    var queriedEntities = productSearcher.Search(queryArgs.Query, null).Select(converter.ConvertEntity).Where(entity => entity != null);
                    foreach (var entity in queriedEntities)
                    {
                        UpdateAttributeValues(originalAttributesMap, entity, queriedAttributes);
                    }
                }

                #region Update Delete List
                {
                    var resolver = new LateBindingAttributeIdResolver();
                    var queryDeleteList = new List<DisplayedAttribute>();

                    var actions = queryArgs.GetActions(ECadCommandType.ChangeAttributesCmd).OfType<IChangeAttributesCommandArgs>().Where(args => args.ApplicableObjectTypeId == objectType.Id);
                    foreach (var commandArgs in actions)
                    {
                        foreach (var modifiedAttribute in commandArgs.AttributeValues)
                        {
                            modifiedAttributesMap[modifiedAttribute.AttributeId] = true;
                        }

                        // In listed mode, the listed attributes are marked deleted. In all-except
                        // mode, every own attribute not listed is marked: with own attributes A, B
                        // and C and the list [B], A and C are marked.
                        if (commandArgs.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteListed)
                        {
                            foreach (var attribute in commandArgs.DeletedAttributes)
                            {
                                deletedAttributesMap[resolver.GetAttributeId(objectType, attribute)] = true;
                            }
                        }
                        else if (commandArgs.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteAllExceptListed)
                        {
                            var attributesNotToDelete = new Dictionary<DynamicAttributeId, bool>(100);
                            foreach (var attribute in commandArgs.DeletedAttributes)
                            {
                                attributesNotToDelete[resolver.GetAttributeId(objectType, attribute)] = true;
                            }

                            foreach (var attribute in objectType.OwnAttributes)
                            {
                                if (!attributesNotToDelete.ContainsKey(attribute.Id))
                                {
                                    deletedAttributesMap[attribute.Id] = true;
                                }
                            }
                        }

                        deleteModeCombiner.ProcessFieldValue("D", commandArgs.Settings.DeleteAttributesMode);

                        if (!deleteListConflict)
                        {
                            // The query's delete list becomes one more source, compared against
                            // the objects' lists by the CheckForDeleteListConflict call below.
                            UpdateDeleteList(objectType, viewModel, queryDeleteList, commandArgs.DeletedAttributes);
                        }
                    }

                    CheckForDeleteListConflict(ref deleteListConflict, queryDeleteList, ref deleteList);
                }
                #endregion
            }

            // The mode is set before the rows are built, and null values are skipped only when
            // there is no query.
            UpdateDeleteMode(deleteModeCombiner, viewModel);
            this.PopulateAttributeView(attributes, viewModel, modifiedAttributesMap, queryArgs == null, deletedAttributesMap);

            if (deleteList != null && !deleteListConflict)
            {
                // Restores the agreed list sorted by name through AddToDeleteList, which writes
                // each entry to the settings as well as the view.
                foreach (var attribute in deleteList.OrderBy(da => da.Name))
                {
                    this.AddToDeleteList(viewModel, attribute);
                }
            }

            // Reset deleted attributes dirty flag
            this.InspectorAttributeSettings.DeletedAttributesDirty = false;
            // Forces a refresh of the settings variable after the rebuild and the dirty-flag
            // reset.
            this.appController.CommandContainer.ForceVariableRefresh(this.attributeSettingsVariableName);
        }

        /// <summary>
        /// The first list seen becomes the reference, and any later list that is not SequenceEqual
        /// sets the conflict, which then stays set. SequenceEqual is order-sensitive, so [A, B]
        /// against [B, A] is a conflict.
        /// </summary>
        private static void CheckForDeleteListConflict(
            ref bool deleteListConflict,
            List<DisplayedAttribute> tempDeleteList,
            ref List<DisplayedAttribute> deleteList)
        {
            if (!deleteListConflict)
            {
                if (deleteList == null)
                {
                    deleteList = tempDeleteList;
                }
                else if (!deleteList.SequenceEqual(tempDeleteList))
                {
                    deleteListConflict = true;
                }
            }
        }

        /// <summary>
        /// Builds display entries for late-binding ids. A known attribute uses its display name. An
        /// unknown one uses the stored name, prefixed by the display name of a matching connector
        /// found among the type's own attributes; connector "X" and name "Y" give "X.Y".
        /// </summary>
        private static void UpdateDeleteList(
            IDynamicObjectType objectType,
            AttributeViewModel viewModel,
            List<DisplayedAttribute> tempDeleteList,
            IEnumerable<LateBindingAttributeId> deletedAttributes)
        {
            foreach (var attribute in deletedAttributes)
            {
                var attributeType = objectType.GetAttribute(attribute.AttributeId);
                string displayName;
                if (attributeType == null)
                {
                    displayName = attribute.AttributeName;
                    if (attribute.DataConnectorId != AttributeDataConnectorId.InvalidId)
                    {
                        var dataConnector = objectType.OwnAttributes.Where(a => a.DataConnector.Id == attribute.DataConnectorId).Select(a => a.DataConnector).FirstOrDefault();
                        if (dataConnector != null)
                        {
                            displayName = dataConnector.DisplayName + "." + displayName;
                        }
                    }
                }
                else
                {
                    displayName = attributeType.DisplayName;
                }

                tempDeleteList.Add(new DisplayedAttribute(attribute.AttributeId, displayName, viewModel));
            }
        }

        /// <summary>
        /// A conflict maps to DoNotDelete, which clears the selection. DeleteListed is the default
        /// passed to GetValue.
        /// </summary>
        private static void UpdateDeleteMode(SettingsCombiner deleteTypeCombiner, AttributeViewModel viewModel)
        {
            switch (deleteTypeCombiner.HasAnyConflict ? AttributeDeleteMode.DoNotDelete : deleteTypeCombiner.GetValue("D", AttributeDeleteMode.DeleteListed))
            {
                case AttributeDeleteMode.DeleteListed:
                    viewModel.SelectedDeleteAttributesActionType = DeleteListedAttributes;
                    return;

                case AttributeDeleteMode.DeleteAllExceptListed:
                    viewModel.SelectedDeleteAttributesActionType = DeleteAllExceptListedAttributes;
                    return;

                default:
                    viewModel.SelectedDeleteAttributesActionType = null;
                    return;
            }
        }

        /// <summary>
        /// Starts every refresh with an empty settings wrapper and marks all tabs stale. Only the
        /// active tab is rebuilt now; the others rebuild when they become active.
        /// </summary>
        public override void Update(IRichSelection currentSelection)
        {
            this.InspectorAttributeSettings = new SetAttributesDataWrapper();

            var isAnyQueriedSelected = currentSelection.IsAnyQuerySelected;
            var hasValues = false;
            var activeViewModel = this.view.ActiveAttributeViewModel;
            var wasActiveViewModelHidden = activeViewModel == null;
            foreach (var viewModel in this.view.GetViewModels())
            {
                viewModel.NeedsUpdate = true;
                var dynamicObjectType = StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == viewModel.ObjectTypeId).Id;
                // && binds tighter than ||. A tab is visible either when a query is selected and
                // the filter includes its type, or when the filtered selection holds a non-null
                // object of its type.
                var isVisible = isAnyQueriedSelected && this.DynamicObjectTypeFilter.AllTypes.Any(t => t.Id == dynamicObjectType)
                                    || this.GetEntitiesForObjectType(currentSelection, StandardDynamicObjectTypes.TypeById(dynamicObjectType)).Any(e => e != null);
                this.view.HideShowView(viewModel.ObjectTypeId, isVisible);
                if (isVisible)
                {
                    hasValues = true;
                }
                else if (viewModel == activeViewModel)
                {
                    wasActiveViewModelHidden = true;
                }
            }

            // When the active tab was hidden, or there was none, the first visible tab becomes
            // active; if no tab is visible, the active tab is left as it is.
            if (wasActiveViewModelHidden)
            {
                var firstVisibleViewModel = this.view.GetVisibleViewModels().FirstOrDefault();
                if (firstVisibleViewModel != null)
                {
                    this.view.ActiveAttributeViewModel = firstVisibleViewModel;
                }
            }

            this.UpdateActiveTab(currentSelection);
            // Tells the host whether any tab is visible at all.
            this.changeToolVisibility(hasValues);
        }

        /// <summary>
        /// Rebuilds the active tab only when NeedsUpdate is set, then clears the flag so switching
        /// back to it does not rebuild again before the next Update. The first command named
        /// "ChangeAttributesCmd" in the script document supplies the per-object command arguments.
        /// </summary>
        private void UpdateActiveTab(IRichSelection currentSelection)
        {
            var activeViewModel = this.view.ActiveAttributeViewModel;
            if (activeViewModel != null && activeViewModel.NeedsUpdate)
            {
                var dynamicObjectType = StandardDynamicObjectTypes.TypeById(StandardDynamicObjectTypes.AllTypes.First(t => t.Id.Id == activeViewModel.ObjectTypeId).Id);
                var query = currentSelection.SelectedRecipeQuery;
                var attributesCmd = (ICadFingerprintBasedCmd)this.appController.CadScriptDocument.FindFirstCommandWithName("ChangeAttributesCmd");
                this.UpdateAttributes(this.GetEntitiesForObjectType(currentSelection, dynamicObjectType), activeViewModel, dynamicObjectType, attributesCmd, query);
                activeViewModel.NeedsUpdate = false;
            }
        }

        /// <summary>
        /// Applies the root rules to the selection. Without showRoot the workspace type yields
        /// nothing, and the root occurrence is dropped from the occurrence types. The root assembly
        /// is dropped from components whatever showRoot is, and that check returns before the
        /// occurrence check.
        /// </summary>
        private IEnumerable<ICadEntity> GetEntitiesForObjectType(IRichSelection currentSelection, IDynamicObjectType objectType)
        {
            if (!this.showRoot && objectType == StandardDynamicObjectTypes.WorkspaceType)
            {
                return new ICadEntity[0];
            }

            var objects = currentSelection.GetEntities(objectType.Id);
            if (objectType == StandardDynamicObjectTypes.ComponentType)
            {
                return objects.Where(e => e != Product.RootAssembly);
            }

            if (!this.showRoot && (objectType == StandardDynamicObjectTypes.OccurrenceType || objectType == StandardDynamicObjectTypes.ComponentOccurrenceType))
            {
                return objects.Where(o => o != Product.RootOccurrence);
            }

            return objects;
        }

        /// <summary>
        /// Editor kind plus an optional range. The single-argument constructor leaves min and max
        /// null, which gives the row no bounds.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        private class EditorRowProperties
        {
            public readonly SelmevexSpecialEditorType EditorType;
            public readonly decimal? MinValue;
            public readonly decimal? MaxValue;

            public EditorRowProperties(SelmevexSpecialEditorType editorType)
            {
                this.EditorType = editorType;
            }

            public EditorRowProperties(SelmevexSpecialEditorType editorType, decimal minValue, decimal maxValue)
            {
                this.EditorType = editorType;
                this.MinValue = minValue;
                this.MaxValue = maxValue;
            }
        }
    }
}
