/*
 * Fills an attribute editor view with data connectors and one row per attribute of the chosen
 * connector, and keeps an AddAttributesCmdArgs object on the view's command container in step with
 * the user's choices. When selectedActionId resolves to an existing add-attributes action in the
 * recipe, the editor works in edit mode: the connector list is locked to that action's connector,
 * whose preferences and ticked object types come from the recorded options. Otherwise, in create
 * mode, it offers every connector except ProcessPlanningExpress with default ticks. Choosing a
 * connector builds a working copy through GetConnectorCopy, preprocesses its preferences and
 * rebuilds the rows. Ticking rows, changing settings and the constructor all rebuild the args and
 * store them under "UserInterfaceAttributeSettings".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Formats;
namespace Selmevex.Core.Workstation.Controllers
{
	public class AttributeEditorController
	{
		private readonly IAttributeEditorView view;
		/// <summary>
		/// Keyed by DisplayName because the view reports its selection as that string; a later
		/// connector with the same display name replaces the earlier one.
		/// </summary>
		private readonly Dictionary<string, IAttributeDataConnector> connectorsByName = new Dictionary<string, IAttributeDataConnector>();
		/// <summary>
		/// Filled together with connectorsByName, so any connector found by name has an entry here;
		/// the value may be null when a connector has no preferences, and every reader checks for
		/// that.
		/// </summary>
		private readonly Dictionary<AttributeDataConnectorId, ICoreApplicationSettings> settingsByConnectorId = new Dictionary<AttributeDataConnectorId, ICoreApplicationSettings>();
		/// <summary>
		/// Ids of attributes that the standard object types already carry; only the keys are read,
		/// to mark rows as duplicates.
		/// </summary>
		private readonly Dictionary<DynamicAttributeId, AttributeDataConnectorId> connectorIdsByAttributeId = new Dictionary<DynamicAttributeId, AttributeDataConnectorId>();
		private readonly IToolkitFactory toolkitFactory;
		private readonly IUserInputService userInputService;
		private readonly ICadScriptDocument recipe;
		private readonly int selectedActionId;
		/// <summary>
		/// Working copy from the last selection; its SupportedAttributes drive both the rows and
		/// the generated args, and it is null when nothing is selected.
		/// </summary>
		private IAttributeDataConnector currentConnector;
		/// <summary>
		/// Produces the working copy on each selection; defaults to
		/// GetConnectorCopyCallbackForCreate and can be replaced through the public property.
		/// </summary>
		private Func<IAttributeDataConnector> getConnectorCopy;
		public AttributeEditorController(ICadScriptDocument recipe, int selectedActionId, IAttributeEditorView view, IScriptDocument commandContainer, IToolkitFactory toolkitFactoryInstance, IUserInputService userInputService)
		{
			this.recipe = recipe;
			this.selectedActionId = selectedActionId;
			this.view = view;
			toolkitFactory = toolkitFactoryInstance;
			this.userInputService = userInputService;
			// The container must be assigned before SetVariable and the command bindings below,
			// which go through it or use it.
			view.CommandContainer = commandContainer;
			// Publishes the action id as a variable; -1 is the value GetAttributeEditCommandArgs
			// treats as no action.
			view.CommandContainer.SetVariable("SelectedDeploymentSettingsActionId", selectedActionId);
			view.ShowSettings += View_ShowSettings;
			view.BindRemoveCommand(commandContainer.GetCommandInstance("Trans_RemoveSelectedDataConnector"));
			view.BindAddUpdateCommand(commandContainer.GetCommandInstance("Trans_AddUpdateAttributes"));
			GetConnectorCopy = GetConnectorCopyCallbackForCreate;
			// A non-null result means edit mode.
			IAddAttributesCmdArgs recipeEditedData = GetAttributeEditCommandArgs();
			if (recipeEditedData != null)
			{
				view.CanChangeDataConnectorSelection = false;
				IAttributeDataConnector dataConnector = toolkitFactoryInstance.GetAttributeDataConnector(recipeEditedData.DataConnectorId);
				if (dataConnector != null && dataConnector.Preferences != null)
				{
					// Copies the recorded options into the connector's preferences before
					// registering it, so settingsByConnectorId holds the recipe's values.
					PreferenceOptionMapper.SetPreferencesFromOptions(recipeEditedData, dataConnector.Preferences);
				}
				// Passing true lists the connector even if it is single-instance and the recipe
				// already contains it, which is exactly the edit case.
				AddDataConnector(dataConnector, true);
				// The setter finds the connector by id in connectorsByName and selects its display
				// name in the view.
				SelectedDataConnectorId = recipeEditedData.DataConnectorId;
			}
			else
			{
				view.CanChangeDataConnectorSelection = true;
				foreach (IAttributeDataConnector dataConnector in toolkitFactoryInstance.GetAllAttributeDataConnectors())
				{
					if (dataConnector.Id != KnownDataConnectorIds.ProcessPlanningExpress)
					{
						AddDataConnector(dataConnector, false);
					}
				}
			}
			// Attached only after the list is filled and the initial selection made, so those
			// steps run before the handler is in place.
			view.DataConnectorSelectionChanged += View_DataConnectorSelectionChanged;
			foreach (var type in StandardDynamicObjectTypes.AllTypes)
			{
				foreach (var attr in type.Attributes)
				{
					// Duplicate attribute ids across types simply overwrite; only presence
					// matters.
					connectorIdsByAttributeId[attr.Id] = attr.DataConnector.Id;
				}
			}
			// Builds the first rows from the recipe record (null in create mode) without showing
			// initialization errors.
			View_DataConnectorSelectionChanged(recipeEditedData, false);
			// Needed in edit mode, where the rebuild above does not publish args itself.
			UpdateEditorCommandArgs();
		}
		/// <summary>
		/// Every non-null connector is registered, but the view only offers it when it is the
		/// edited one, allows several instances, or the recipe has none with its id yet; a
		/// single-instance connector already in the recipe stays registered yet hidden in create
		/// mode.
		/// </summary>
		private void AddDataConnector(IAttributeDataConnector dataConnector, bool isCurrentConnector)
		{
			if (dataConnector == null)
			{
				return;
			}

			connectorsByName[dataConnector.DisplayName] = dataConnector;
			settingsByConnectorId[dataConnector.Id] = dataConnector.Preferences;
			if (isCurrentConnector || dataConnector.MultipleInstancesAllowed ||
				recipe.GetFirstAttributeDataConnectorWithId(dataConnector.Id) == null)
			{
				view.AddDataConnector(dataConnector.DisplayName);
			}
		}
		/// <summary>
		/// Returns null for action id -1 or when the recipe's args for that action are not
		/// add-attributes args.
		/// </summary>
		private IAddAttributesCmdArgs GetAttributeEditCommandArgs()
		{
			IAddAttributesCmdArgs addAttributesCmdArgs = null;
			if (selectedActionId != -1)
			{
				addAttributesCmdArgs = recipe.GetCommandArgByActionId(selectedActionId) as IAddAttributesCmdArgs;
			}
			return addAttributesCmdArgs;
		}
		/// <summary>
		/// Opens the settings of the selected connector; if the view reports the edit was not
		/// accepted, the shared preferences object is restored, by Reload in create mode or by
		/// reapplying the recorded options in edit mode.
		/// </summary>
		private void View_ShowSettings(object sender, EventArgs e)
		{
			IAttributeDataConnector selectedDataConnectorReference = SelectedDataConnectorReference;
			if (selectedDataConnectorReference == null)
			{
				return;
			}
			// Lookup cannot miss, since the reference came from connectorsByName and
			// AddDataConnector fills both maps together.
			ICoreApplicationSettings coreApplicationSettings = settingsByConnectorId[selectedDataConnectorReference.Id];
			if (coreApplicationSettings == null)
			{
				return;
			}
			if (!view.UpdateSettings(coreApplicationSettings))
			{
				IAddAttributesCmdArgs addAttributesCmdArgs = GetAttributeEditCommandArgs();
				if (addAttributesCmdArgs == null)
				{
					coreApplicationSettings.Reload();
				}
				else
				{
					PreferenceOptionMapper.SetPreferencesFromOptions(addAttributesCmdArgs, coreApplicationSettings);
				}
			}
			// Rows are rebuilt from scratch with errors shown, so in create mode the ticks return
			// to their defaults after any settings change.
			View_DataConnectorSelectionChanged(GetAttributeEditCommandArgs(), true);
			UpdateEditorCommandArgs();
		}
		/// <summary>
		/// Event path for a user switching connectors: no recorded data and no error popup.
		/// </summary>
		private void View_DataConnectorSelectionChanged(object sender, EventArgs e)
		{
			View_DataConnectorSelectionChanged(null, false);
		}
		/// <summary>
		/// Rebuilds the row list; attributesToAddOnOpen supplies the recorded ticks in edit mode,
		/// and null means defaults are used.
		/// </summary>
		private void View_DataConnectorSelectionChanged(IAddAttributesCmdArgs attributesToAddOnOpen, bool showErrors)
		{
			BindingList<AttributeRow> bindingList = new BindingList<AttributeRow>();
			// A new copy is taken on every call, replacing the previous one.
			currentConnector = HandleDataConnectorSelectionChanged();
			view.CanEditDataConnectorSettings = currentConnector != null;
			if (currentConnector == null)
			{
				return;
			}
			var commandOutputArgs = new CoreCommandOutputArgs();
			// A null record set becomes an empty list; initialization problems are collected in
			// commandOutputArgs rather than thrown here.
			currentConnector.InitializeSupportedAttributes(attributesToAddOnOpen?.AttributeRecords ?? new List<AttributeSettingsRecord>(0), commandOutputArgs);
			if (showErrors && !string.IsNullOrEmpty(commandOutputArgs.ErrorMessage))
			{
				userInputService.ShowErrorMessage(commandOutputArgs.ErrorMessage);
			}
			foreach (IDynamicAttributeInfo dynamicAttributeInfo in currentConnector.SupportedAttributes)
			{
				var applicableObjectTypes = dynamicAttributeInfo.ApplicableObjectTypes;
				var attributeDisplayName = new AttributeRow
				{
					AttributeDisplayName = dynamicAttributeInfo.AttributeType.ShortDisplayName
				};
				// Copies the recorded ticks onto the row; does nothing in create mode.
				DefaultRow(dynamicAttributeInfo, attributeDisplayName, attributesToAddOnOpen);

				var anyNonDefaultApplied = attributeDisplayName.ApplyToComponent || attributeDisplayName.ApplyToInstance || attributeDisplayName.ApplyToComponentOccurrence ||
						   attributeDisplayName.ApplyToOccurrence || attributeDisplayName.ApplyToWorkspace || attributeDisplayName.ApplyToGdt ||
						   attributeDisplayName.ApplyToSup || attributeDisplayName.ApplyToView;

				// A standard-type attribute counts as duplicate only when nothing is ticked; in
				// create mode nothing is ticked yet, so each such attribute becomes duplicate,
				// while in edit mode one with any recorded tick stays editable.
				attributeDisplayName.IsDuplicate = connectorIdsByAttributeId.ContainsKey(dynamicAttributeInfo.AttributeType.Id) && !anyNonDefaultApplied;

				// Create mode ticks every object type the attribute supports, except for
				// duplicates, which stay unticked.
				if (attributesToAddOnOpen == null && !attributeDisplayName.IsDuplicate)
					DefaultRow(attributeDisplayName, applicableObjectTypes);
				// Duplicates get all Can flags false, so none of their object types can be ticked.
				attributeDisplayName.CanApplyToWorkspace = !attributeDisplayName.IsDuplicate && IsForWorkspace(applicableObjectTypes);
				attributeDisplayName.CanApplyToComponent = !attributeDisplayName.IsDuplicate && IsForComponent(applicableObjectTypes);
				attributeDisplayName.CanApplyToInstance = !attributeDisplayName.IsDuplicate && IsForInstance(applicableObjectTypes);
				attributeDisplayName.CanApplyToComponentOccurrence = !attributeDisplayName.IsDuplicate && IsForComponentOccurrence(applicableObjectTypes);
				attributeDisplayName.CanApplyToOccurrence = !attributeDisplayName.IsDuplicate && IsForOccurrence(applicableObjectTypes);
				attributeDisplayName.CanApplyToGdt = !attributeDisplayName.IsDuplicate && IsForGdt(applicableObjectTypes);
				attributeDisplayName.CanApplyToSup = !attributeDisplayName.IsDuplicate && IsForSup(applicableObjectTypes);
				attributeDisplayName.CanApplyToView = !attributeDisplayName.IsDuplicate && IsForView(applicableObjectTypes);

				bindingList.Add(attributeDisplayName);
			}

			// Subscribed after the rows are added, so the Add calls above do not trigger one
			// rebuild per row.
			bindingList.ListChanged += AttributeSelectionChanged;
			view.DataSource = bindingList;
			// In edit mode the caller publishes the args; in create mode a Reset notification
			// publishes them here.
			if (attributesToAddOnOpen == null)
			{
				AttributeSelectionChanged(null, new ListChangedEventArgs(ListChangedType.Reset, 0));
			}
			return;
		}
		/// <summary>
		/// Returns null with no selection; otherwise the registered connector's preferences are
		/// preprocessed with the factory's variables into the copy's preferences, leaving the
		/// registered preferences untouched.
		/// </summary>
		IAttributeDataConnector HandleDataConnectorSelectionChanged()
		{
			if (SelectedDataConnectorReference == null)
			{
				return null;
			}

			IAttributeDataConnector dataConnector = GetConnectorCopy();
			if (SelectedDataConnectorReference.Preferences != null)
			{
				PreferenceOptionMapper.PreprocessPreferences(SelectedDataConnectorReference.Preferences, dataConnector.Preferences, CoreToolkitFactory.Instance.PreprocessorVariables);
			}

			return dataConnector;
		}
		/// <summary>
		/// Replace this to change how the working connector is obtained; it is read on every
		/// selection change.
		/// </summary>
		public Func<IAttributeDataConnector> GetConnectorCopy
		{
			get
			{
				return getConnectorCopy;
			}
			set
			{
				getConnectorCopy = value;
			}
		}
		/// <summary>
		/// Ticks exactly the object types the attribute supports.
		/// </summary>
		static void DefaultRow(AttributeRow attribute, CoreDynamicObjectTypeCollection supportedObjectCollection)
		{
			attribute.ApplyToWorkspace = IsForWorkspace(supportedObjectCollection);
			attribute.ApplyToComponent = IsForComponent(supportedObjectCollection);
			attribute.ApplyToInstance = IsForInstance(supportedObjectCollection);
			attribute.ApplyToComponentOccurrence = IsForComponentOccurrence(supportedObjectCollection);
			attribute.ApplyToOccurrence = IsForOccurrence(supportedObjectCollection);
			attribute.ApplyToGdt = IsForGdt(supportedObjectCollection);
			attribute.ApplyToSup = IsForSup(supportedObjectCollection);
			attribute.ApplyToView = IsForView(supportedObjectCollection);
		}
		static bool IsForInstance(CoreDynamicObjectTypeCollection supportedObjectCollection)
		{
			return supportedObjectCollection.CanApplyToObjectType(StandardDynamicObjectTypes.InstanceType);
		}
		static bool IsForOccurrence(CoreDynamicObjectTypeCollection supportedObjectCollection)
		{
			return supportedObjectCollection.CanApplyToObjectType(StandardDynamicObjectTypes.OccurrenceType);
		}
		static bool IsForComponentOccurrence(CoreDynamicObjectTypeCollection supportedObjectCollection)
		{
			return supportedObjectCollection.CanApplyToObjectType(StandardDynamicObjectTypes.ComponentOccurrenceType);
		}
		static bool IsForGdt(CoreDynamicObjectTypeCollection supportedObjectCollection)
		{
			return supportedObjectCollection.CanApplyToObjectType(StandardDynamicObjectTypes.GdtType);
		}
		static bool IsForSup(CoreDynamicObjectTypeCollection supportedObjectCollection)
		{
			return supportedObjectCollection.CanApplyToObjectType(StandardDynamicObjectTypes.SupplementalGeometryType);
		}
		static bool IsForView(CoreDynamicObjectTypeCollection supportedObjectCollection)
		{
			return supportedObjectCollection.CanApplyToObjectType(StandardDynamicObjectTypes.ViewType);
		}
		static bool IsForComponent(CoreDynamicObjectTypeCollection supportedObjectCollection)
		{
			return supportedObjectCollection.CanApplyToObjectType(StandardDynamicObjectTypes.ComponentType);
		}
		static bool IsForWorkspace(CoreDynamicObjectTypeCollection supportedObjectCollection)
		{
			return supportedObjectCollection.CanApplyToObjectType(StandardDynamicObjectTypes.WorkspaceType);
		}
		/// <summary>
		/// The first record with a matching attribute id sets the ticks; with no match, the row
		/// keeps its initial values.
		/// </summary>
		static void DefaultRow(IDynamicAttributeInfo dynamicAttrInfo, AttributeRow displayAttribute, IAddAttributesCmdArgs attributesToAddOnOpen)
		{
			if (attributesToAddOnOpen == null)
				return;
			
			foreach (var attribute in attributesToAddOnOpen.AttributeRecords)
			{
				if (dynamicAttrInfo.AttributeType.Id == attribute.AttributeId)
				{
					displayAttribute.ApplyToWorkspace = attribute.HasObjectType(StandardDynamicObjectTypes.WorkspaceType.Id);
					displayAttribute.ApplyToComponent = attribute.HasObjectType(StandardDynamicObjectTypes.ComponentType.Id);
					displayAttribute.ApplyToInstance = attribute.HasObjectType(StandardDynamicObjectTypes.InstanceType.Id);
					displayAttribute.ApplyToComponentOccurrence = attribute.HasObjectType(StandardDynamicObjectTypes.ComponentOccurrenceType.Id);
					displayAttribute.ApplyToOccurrence = attribute.HasObjectType(StandardDynamicObjectTypes.OccurrenceType.Id);
					displayAttribute.ApplyToGdt = attribute.HasObjectType(StandardDynamicObjectTypes.GdtType.Id);
					displayAttribute.ApplyToSup = attribute.HasObjectType(StandardDynamicObjectTypes.SupplementalGeometryType.Id);
					displayAttribute.ApplyToView = attribute.HasObjectType(StandardDynamicObjectTypes.ViewType.Id);
					return;
				}
			}
		}

		void AttributeSelectionChanged(object sender, ListChangedEventArgs e)
		{
			UpdateEditorCommandArgs();
		}
		/// <summary>
		/// The whole args object is rebuilt and replaced on each call rather than patched.
		/// </summary>
		void UpdateEditorCommandArgs()
		{
			view.CommandContainer.SetVariable("UserInterfaceAttributeSettings", CreateAddAttributesCmdArgs());
		}
		/// <summary>
		/// An object type is kept only when the attribute supports it and its row is ticked; for
		/// example, support for Component and View with ticks on Component and Workspace yields one
		/// Component tuple. Attributes with no kept type produce no record, and tuples are added in
		/// the fixed order Workspace, Component, Instance, ComponentOccurrence, Occurrence, Gdt,
		/// Sup, View.
		/// </summary>
		IEnumerable<AttributeSettingsRecord> GetSelectedAttributeRecords(IAttributeDataConnector attrDataConnector)
		{
			List<AttributeSettingsRecord> attribRecords = new List<AttributeSettingsRecord>();
			if (attrDataConnector == null)
			{
				return attribRecords;
			}

			foreach (var attribute in attrDataConnector.SupportedAttributes)
			{
				string displayName = attribute.AttributeType.ShortDisplayName;
				// Rows are matched by short display name, so attributes sharing that name all read
				// the first such row.
				var displayAttrib = GetAttributeDisplay(displayName);
				bool addForWorkspace = IsForWorkspace(attribute.ApplicableObjectTypes) && displayAttrib.ApplyToWorkspace;
				bool addForComponent = IsForComponent(attribute.ApplicableObjectTypes) && displayAttrib.ApplyToComponent;
				bool addForInstance = IsForInstance(attribute.ApplicableObjectTypes) && displayAttrib.ApplyToInstance;
				bool addForOccurrence = IsForOccurrence(attribute.ApplicableObjectTypes) && displayAttrib.ApplyToOccurrence;
				bool addForComponentOccurrence = IsForComponentOccurrence(attribute.ApplicableObjectTypes) && displayAttrib.ApplyToComponentOccurrence;
				bool addForGeneralDataTable = IsForGdt(attribute.ApplicableObjectTypes) && displayAttrib.ApplyToGdt;
				bool addForSup = IsForSup(attribute.ApplicableObjectTypes) && displayAttrib.ApplyToSup;
				bool addForView = IsForView(attribute.ApplicableObjectTypes) && displayAttrib.ApplyToView;
				if (addForWorkspace || addForComponent || addForInstance || addForComponentOccurrence || addForOccurrence || addForGeneralDataTable || addForSup || addForView)
				{
					List<DynamicObjectTypeAttributeIdTuple> attributes = new List<DynamicObjectTypeAttributeIdTuple>();
					if (addForWorkspace)
						attributes.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.WorkspaceType.Id, attribute.AttributeType.Id));
					if (addForComponent)
						attributes.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.ComponentType.Id, attribute.AttributeType.Id));
					if (addForInstance)
						attributes.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.InstanceType.Id, attribute.AttributeType.Id));
					if (addForComponentOccurrence)
						attributes.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.ComponentOccurrenceType.Id, attribute.AttributeType.Id));
					if (addForOccurrence)
						attributes.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.OccurrenceType.Id, attribute.AttributeType.Id));
					if (addForGeneralDataTable)
						attributes.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.GdtType.Id, attribute.AttributeType.Id));
					if (addForSup)
						attributes.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.SupplementalGeometryType.Id, attribute.AttributeType.Id));
					if (addForView)
						attributes.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.ViewType.Id, attribute.AttributeType.Id));

					attribRecords.Add(new AttributeSettingsRecord(attribute.AttributeType.Id, attributes, attribute.AttributeType.DataType));
				}
			}
			return attribRecords;
		}
		/// <summary>
		/// With nothing selected the id is AttributeDataConnectorId.InvalidId; options come from
		/// the registered preferences, not from the preprocessed working copy.
		/// </summary>
		IAddAttributesCmdArgs CreateAddAttributesCmdArgs()
		{
			IAddAttributesCmdArgs attributeCommandArgs = new AddAttributesCmdArgs("AddAttributesCmd");
			attributeCommandArgs.DataConnectorId = SelectedDataConnectorId;
			foreach (var attributeSettingsRecord in GetSelectedAttributeRecords(currentConnector))
			{
				attributeCommandArgs.AddAttribute(attributeSettingsRecord);
			}
			IAttributeDataConnector dataConnector = SelectedDataConnectorReference;
			if (dataConnector != null && settingsByConnectorId[dataConnector.Id] != null)
			{
				PreferenceOptionMapper.SetOptionsFromPreferences(attributeCommandArgs, settingsByConnectorId[dataConnector.Id]);
			}
			if (selectedActionId != -1)
			{
				// In edit mode the args carry the existing action id so they refer to that action.
				attributeCommandArgs.ChangeActionId(selectedActionId);
			}
			return attributeCommandArgs;
		}
		/// <summary>
		/// Linear search over the current rows by display name.
		/// </summary>
		AttributeRow GetAttributeDisplay(string displayName)
		{
			return view.DataSource.FirstOrDefault(e => e.AttributeDisplayName == displayName);
		}
		/// <summary>
		/// Maps the view's selected string to a registered connector; an unknown name yields null
		/// through TryGetValue.
		/// </summary>
		IAttributeDataConnector SelectedDataConnectorReference
		{
			get
			{
				if (view.SelectedDataConnector == null)
				{
					return null;
				}
				IAttributeDataConnector result;
				connectorsByName.TryGetValue(view.SelectedDataConnector, out result);
				return result;
			}
			set
			{
				view.SelectedDataConnector = ((value != null) ? value.DisplayName : null);
			}
		}
		/// <summary>
		/// Returns InvalidId when nothing is selected; the setter picks the first registered
		/// connector with the id, and with no match passes null, which clears the view's selection.
		/// </summary>
		AttributeDataConnectorId SelectedDataConnectorId
		{
			get
			{
				if (SelectedDataConnectorReference != null)
				{
					return SelectedDataConnectorReference.Id;
				}
				return AttributeDataConnectorId.InvalidId;
			}
			set
			{
				SelectedDataConnectorReference = connectorsByName.Values.FirstOrDefault(e => e.Id == value);
			}
		}
		/// <summary>
		/// Asks CoreToolkitFactory.Instance for the connector by the selected id instead of reusing
		/// the reference held in connectorsByName.
		/// </summary>
		IAttributeDataConnector GetConnectorCopyCallbackForCreate()
		{
			return CoreToolkitFactory.Instance.GetAttributeDataConnector(SelectedDataConnectorReference.Id);
		}
	}
}
