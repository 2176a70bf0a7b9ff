/*
 * Drives a query-builder find panel and turns its rows into a product search. The constructor
 * fills the view model's operator, modifier and logical-operator choices, wires host command and
 * attribute events, and installs callbacks that the view model uses to add, remove and fill rows.
 * As the user edits rows, the list-change handler keeps each row's attribute list, enumerated
 * values, enabled choices and parentheses consistent. SelectResults builds a grouped
 * QueryExpression from the rows, runs it with ProductSearcher and selects the matching
 * occurrences. Every type lookup goes through a map keyed by display name. Schema rebuilds are
 * deferred while a host command runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;

namespace Selmevex.Core.Workstation.Controllers;

public class FindController
{
    /// <summary>
    /// Display texts for the two extra attribute entries appended to every row's attribute list.
    /// They pair with DynamicAttributeId.WildcardId and AllId, which enumerated-value code treats
    /// as having no values.
    /// </summary>
    public const string AnyAttribute = "ANY ATTRIBUTE";
    public const string AllAttributes = "ALL ATTRIBUTES";
    /// <summary>
    /// An "or" row starts a new group, both when the QueryExpression is built and when parentheses
    /// are placed. An "and" row joins the current group.
    /// </summary>
    public const string LogicalOperatorOr = "or";
    public const string LogicalOperatorAnd = "and";
    protected const string LogicalModifierNot = "not";
    /// <summary>
    /// The empty modifier is listed first so it is the default. Query building sets Not only for a
    /// non-empty modifier string.
    /// </summary>
    private const string LogicalModifierNone = "";
    protected readonly DocumentStructureViewModel documentStructureViewModel;
    private readonly IDynamicObjectTypeProvider dynamicObjectTypeFilter;
    /// <summary>
    /// Filled once in the constructor from StandardDynamicObjectTypes.AllTypes. A later type with
    /// the same display name replaces an earlier one. The indexer lookup in FindTypeByDisplayName
    /// throws KeyNotFoundException for names not in this map.
    /// </summary>
    private readonly Dictionary<string, IDynamicObjectType> dynamicObjectTypeNameMap = new Dictionary<string, IDynamicObjectType>();
    /// <summary>
    /// A plain flag rather than a count: CommandExecuting sets it, and any CommandExecuted event
    /// clears it.
    /// </summary>
    private bool hostCommandsExecuting;
    /// <summary>
    /// Set while the list-change handler edits rows, so the ListChanged events those edits raise
    /// return early instead of re-entering the handler.
    /// </summary>
    private bool ignoreQueryStatementChange;
    private readonly FindViewModel viewModel;
    private readonly IBasicSelection selection;
    /// <summary>
    /// Records that an attribute add or remove arrived while a host command was running. Several
    /// such events collapse into one rebuild after the command completes.
    /// </summary>
    private bool processAttributeSchemaChange;

    /// <summary>
    /// Wiring order matters: all delegates and event handlers are attached and the choice lists are
    /// filled before the view receives the view model.
    /// </summary>
    public FindController(IFindView findView, ICadBaseController appController, IBasicSelection selection, FindViewModel viewModel, IDynamicObjectTypeProvider dynamicObjectTypeFilter, DocumentStructureViewModel documentStructureViewModel)
    {
        AppController = appController;
        this.selection = selection;
        this.viewModel = viewModel;
        this.documentStructureViewModel = documentStructureViewModel;
        this.dynamicObjectTypeFilter = dynamicObjectTypeFilter;
        appController.BrokeredEvent += HandleAppControllerBrokeredEvent;

        // Add static/reference strings to viewModel
        foreach (var op in Enum.GetValues(typeof(QueryOperator)))
        {
            // One display entry per QueryOperator value, in enum declaration order.
            viewModel.AvailableQueryOperators.Add(QueryOperatorHelper.GetDisplayTextFromOperator((QueryOperator)op));
        }
        viewModel.AvailableLogicalModifiers.Add(LogicalModifierNone);
        viewModel.AvailableLogicalModifiers.Add(LogicalModifierNot);
        viewModel.AvailableLogicalOperators.Add(LogicalOperatorAnd);
        viewModel.AvailableLogicalOperators.Add(LogicalOperatorOr);

        // Build a dictionary that maps a type name to an IDynamicObjectType object
        foreach (var type in StandardDynamicObjectTypes.AllTypes)
        {
            dynamicObjectTypeNameMap[type.DisplayName] = type;
        }

        // Listen for command execution messages from CAD Host
        appController.CommandContainer.CommandExecuting += cadHostCmd_CommandExecuting;
        // This pair of handlers brackets each host command so that schema changes raised
        // mid-command are deferred.
        appController.CommandContainer.CommandExecuted += cadHostCmd_CodeExecuted;

        // Register for commands made available from the view model
        viewModel.SelectOccurrencesCommand = new DumbCommand(SelectResults);
        viewModel.CommandContainer = appController.CommandContainer;

        // Register for query statement list changes
        viewModel.QueryStatements.ListChanged += HandleViewModelQueryStatementsChange;

        // The view model calls these delegates for row add and remove requests and for on-demand
        // enumerated values.
        viewModel.AddQueryStatement = HandleViewModelAddNewQueryStatementRequest;
        viewModel.RemoveQueryStatement = HandleViewModelRemoveQueryStatementRequest;
        viewModel.RequestEnumeratedValues = HandleViewModelRequestEnumeratedValues;

        // Update state of view (now that we know all the values that need to be shown).
        findView.ViewModel = viewModel;
    }

    protected FindViewModel ViewModel
    {
        get { return viewModel; }
    }

    protected IBasicSelection Selection
    {
        get { return selection; }
    }

    /// <summary>
    /// Subclasses may set the guard but cannot read it. Only this class's handler checks it.
    /// </summary>
    protected bool IgnoreQueryStatementChange
    {
        private get { return ignoreQueryStatementChange; }
        set { ignoreQueryStatementChange = value; }
    }

    protected ICadBaseController AppController { get; }

    protected IDynamicObjectTypeProvider DynamicObjectTypeFilter
    {
        get { return dynamicObjectTypeFilter; }
    }

    protected virtual void SelectResults()
    {
        // Ask view model for QueryExpression
        var query = GetCurrentQueryExpressionFromView();
        if (query == null)
        {
            return;
        }

        // Build search expression string and execute against the product
        var searcher = new ProductSearcher(AppController.CadDocument, false, false);
        var resultset = searcher.Search(query, null);

        // Add results to the selection
        AddResultsToSelection(resultset);
    }

    protected void AddResultsToSelection(IEnumerable<ICadEntity> resultset)
    {
        // Only ICadOccurrence entities from the result set are selected. Any other entity kinds
        // are dropped by OfType.
        RichSelection.SelectOccurrences(resultset.OfType<ICadOccurrence>(), Selection);
    }

    private IDynamicObjectType FindTypeByDisplayName(string typeName)
    {
        return dynamicObjectTypeNameMap[typeName];
    }

    /// <summary>
    /// Only attribute additions and removals can change the schema this panel shows, so every other
    /// brokered event is ignored.
    /// </summary>
    private void HandleAppControllerBrokeredEvent(object sender, BrokeredEventArgs e)
    {
        switch (e.EventType)
        {
            case BrokeredEventType.AttributeAdded:
            case BrokeredEventType.AttributeRemoved:
                ProcessPossibleSchemaChange();
                break;

            default:
                // Don't care. Look for a different event.
                break;
        }
    }

    private void ProcessPossibleSchemaChange()
    {
        if (hostCommandsExecuting)
        {
            // Don't process attribute schema change events while any host commands are executing. Defer processing until all host commands are complete.
            processAttributeSchemaChange = true;
        }
        else
        {
            ProcessAttributeSchemaChange();
        }
    }

    private void cadHostCmd_CommandExecuting(object sender, CommandExecuteEventArgs e)
    {
        // Unconditionally mark host command as executing
        hostCommandsExecuting = true;
    }

    /// <summary>
    /// The busy flag is cleared before OnHandleCommandExecuted runs, so a schema event raised by
    /// that override is processed at once. A pending deferred rebuild then runs a single time and
    /// its flag is reset.
    /// </summary>
    private void cadHostCmd_CodeExecuted(object sender, CommandExecuteEventArgs e)
    {
        hostCommandsExecuting = false;
        OnHandleCommandExecuted(e);
        if (processAttributeSchemaChange)
        {
            ProcessAttributeSchemaChange();
            processAttributeSchemaChange = false;
        }
    }

    /// <summary>
    /// This method processes CAD host command completion events.
    /// </summary>
    /// <param name="e"></param>
    protected virtual void OnHandleCommandExecuted(CommandExecuteEventArgs e)
    {
        // Opening or creating a project replaces all rows with one default row. This keeps rows
        // from referring to the previous project's data.
        switch (e.CommandInstanceName)
        {
            case "Trans_OpenProject":
            case "Trans_NewProject":
                ResetQueryStatements();
                break;
            default:
                // do nothing
                break;
        }
    }

    protected void ClearQueryStatements()
    {
        viewModel.QueryStatements.Clear();
    }

    /// <summary>
    /// Table columns come from every workspace attribute typed as DataTable. A value that is null
    /// or is not a DataTable contributes nothing. Each row's chosen column is captured before
    /// AvailableTableColumns is cleared and refilled, then restored only if an equal column still
    /// exists; otherwise it is set to null. Finally each row's attribute list is rebuilt for the
    /// new schema.
    /// </summary>
    protected virtual void ProcessAttributeSchemaChange()
    {
        // Rebuild the list of available table columns based on new schema
        var availableColumns = new List<FindViewTableColumn>();
        foreach (var attribute in StandardDynamicObjectTypes.WorkspaceType.Attributes.Where(o => o.DataType == typeof(DataTable)))
        {
            var dataTable = AppController.CadProduct.Workspace.GetAttributeValue(attribute.Id) as DataTable;
            if (dataTable != null)
            {
                availableColumns.AddRange(dataTable.Columns.Cast<DataColumn>().Select(o => new FindViewTableColumn(attribute.Id, attribute.DisplayName, o.ColumnName)));
            }
        }

        // Remember columnspec for queryStatements that are using the table editor
        var queryStatementAndColumns = ViewModel.QueryStatements.Select(o => new { QueryStatement = o, Column = o.ColumnSpecification }).ToArray();

        // If table is no longer there, remove the associated column.
        RebuildBindingList(availableColumns, ViewModel.AvailableTableColumns);
        foreach (var queryStatementAndColumn in queryStatementAndColumns)
        {
            queryStatementAndColumn.QueryStatement.ColumnSpecification = availableColumns.Contains(queryStatementAndColumn.Column) ? queryStatementAndColumn.Column : null;
        }

        // Rebuild attribute lists based on new schema for every query statement
        foreach (var queryStatement in viewModel.QueryStatements)
        {
            UpdateQueryStatementAvailableAttributesList(queryStatement);
        }
    }

    /// <summary>
    /// Clears and refills the same BindingList instance rather than replacing it, so views bound to
    /// that list stay attached. Each Add raises its own ListChanged event.
    /// </summary>
    private void RebuildBindingList<T>(IEnumerable<T> newItems, BindingList<T> list)
    {
        list.Clear();
        foreach (var newItem in newItems)
        {
            list.Add(newItem);
        }
    }

    private void HandleViewModelRequestEnumeratedValues(FindViewQueryStatement statement)
    {
        // Update enumerated values
        UpdateEnumeratedValues(statement);
    }

    /// <summary>
    /// Reacts to edits and additions of rows. The guard is raised for the whole body, so the
    /// Attribute and IsEnabled writes made here do not recurse into this handler. For ItemAdded the
    /// new row is normalized. Parentheses are recomputed after every change kind, including deletes
    /// and resets.
    /// </summary>
    protected virtual void HandleViewModelQueryStatementsChange(object sender, ListChangedEventArgs e)
    {
        if (IgnoreQueryStatementChange)
        {
            return;
        }

        // Adds, deletes and resets carry no property descriptor, so both flags below stay false
        // for them.
        var propName = e.PropertyDescriptor?.Name;
        // An attribute or type change reloads the choices from the schema. A SearchText change
        // only triggers a document scan when the row has no values yet.
        var initEnumeratedValues = propName == "Attribute" || propName == "SelectedObjectType";
        var buildEnumeratedValues = propName == "SearchText";

        IgnoreQueryStatementChange = true;
        if (e.ListChangedType == ListChangedType.ItemChanged)
        {
            // Update ui element visibility
            var queryStatement = ViewModel.QueryStatements[e.NewIndex];
            // On a type change the attribute list is rebuilt first, then the default attribute is
            // chosen with the same precedence used for new rows. First throws if that attribute is
            // missing from the rebuilt list. Because the attribute is set before
            // UpdateQueryStatement, the enumerated values reflect the new attribute.
            if (propName == "SelectedObjectType")
            {
                UpdateQueryStatementAvailableAttributesList(queryStatement);

                // Reset weird state going between GDT attr and supp attr schemas
                var defaultAttribute = GetAttributeSpecOrFirst(FindTypeByDisplayName(queryStatement.SelectedObjectType.DisplayText));
                if (defaultAttribute != null)
                {
                    queryStatement.Attribute = queryStatement.AvailableAttributes.First(o => o.AttributeId == defaultAttribute.Id);
                }
            }

            UpdateQueryStatement(queryStatement, initEnumeratedValues, buildEnumeratedValues);

            // The two branches are mirror rules. Choosing And, Or or AndNot disables the GDT,
            // supplemental geometry and view types, and any other relationship re-enables them.
            // Choosing one of those three types disables those three relationships.
            if (propName == "Relationship")
            {
                var queryRelationship = QueryRelationshipHelper.GetRelationshipFromDisplayText(queryStatement.Relationship.DisplayText);
                var queryRelationshipEnabled = queryRelationship == QueryRelationship.And || queryRelationship == QueryRelationship.Or || queryRelationship == QueryRelationship.AndNot;
                queryStatement.AvailableTypes.First(o => o.DisplayText == StandardDynamicObjectTypes.GdtType.DisplayName).IsEnabled = !queryRelationshipEnabled;
                queryStatement.AvailableTypes.First(o => o.DisplayText == StandardDynamicObjectTypes.SupplementalGeometryType.DisplayName).IsEnabled = !queryRelationshipEnabled;
                queryStatement.AvailableTypes.First(o => o.DisplayText == StandardDynamicObjectTypes.ViewType.DisplayName).IsEnabled = !queryRelationshipEnabled;
            }
            else if (propName == "SelectedObjectType")
            {
                var selectedObjectTypeName = queryStatement.SelectedObjectType.DisplayText;
                var isGdtOrSupplementalGeometryType = selectedObjectTypeName == StandardDynamicObjectTypes.GdtType.DisplayName ||
                                                      selectedObjectTypeName == StandardDynamicObjectTypes.SupplementalGeometryType.DisplayName ||
                                                      selectedObjectTypeName == StandardDynamicObjectTypes.ViewType.DisplayName;
                queryStatement.AvailableRelationships.First(o => o.DisplayText == QueryRelationshipHelper.GetDisplayTextFromRelationship(QueryRelationship.And)).IsEnabled = !isGdtOrSupplementalGeometryType;
                queryStatement.AvailableRelationships.First(o => o.DisplayText == QueryRelationshipHelper.GetDisplayTextFromRelationship(QueryRelationship.Or)).IsEnabled = !isGdtOrSupplementalGeometryType;
                queryStatement.AvailableRelationships.First(o => o.DisplayText == QueryRelationshipHelper.GetDisplayTextFromRelationship(QueryRelationship.AndNot)).IsEnabled = !isGdtOrSupplementalGeometryType;
            }
        }
        else if (e.ListChangedType == ListChangedType.ItemAdded)
        {
            // Update ui with defaults
            var queryStatement = ViewModel.QueryStatements[e.NewIndex];
            UpdateQueryStatement(queryStatement, initEnumeratedValues, buildEnumeratedValues);
        }

        // Update parenthesis states
        UpdateAllParenthesisVisibilities();

        IgnoreQueryStatementChange = false;
    }

    /// <summary>
    /// IsEmpty hides the search text. HasColumnWithValue hides the search text and shows the
    /// table-column picker instead. If both flags are true, reinitialising takes precedence and no
    /// document scan happens.
    /// </summary>
    protected void UpdateQueryStatement(FindViewQueryStatement statement, bool initEnumeratedValues, bool buildEnumeratedValues)
    {
        var queryOperator = QueryOperatorHelper.GetOperatorFromDisplayText(statement.QueryOperator);
        statement.ShowSearchText = queryOperator != QueryOperator.IsEmpty && queryOperator != QueryOperator.HasColumnWithValue;
        statement.ShowTableColumns = queryOperator == QueryOperator.HasColumnWithValue;

        if (initEnumeratedValues)
        {
            InitEnumeratedValues(statement);
        }
        else if (buildEnumeratedValues)
        {
            UpdateEnumeratedValues(statement);
        }
    }

    /// <summary>
    /// Example: rows whose operators are (first), and, or, and form groups [0,1] and [2,3]. That
    /// puts left parentheses on rows 0 and 2 and right parentheses on rows 1 and 3. A single group,
    /// including a lone row, shows no parentheses. The first row always opens a group whatever its
    /// operator.
    /// </summary>
    private void UpdateAllParenthesisVisibilities()
    {
        // Find the position of all ORs. Each group is between OR and includes the OR's argument
        var orGroups = new List<List<int>>();
        List<int> currentOrGroup = null;
        for (var i = 0; i < ViewModel.QueryStatements.Count; i++)
        {
            if (currentOrGroup == null || ViewModel.QueryStatements[i].LogicalOperator == LogicalOperatorOr)
            {
                currentOrGroup = new List<int>();
                orGroups.Add(currentOrGroup);
            }

            currentOrGroup.Add(i);
        }

        // Set parens on the first and last queryStatements of each or group, but only when there is more than one group.
        for (var i = 0; i < ViewModel.QueryStatements.Count; i++)
        {
            var queryStatement = ViewModel.QueryStatements[i];
            queryStatement.ShowLeftParenthesis = orGroups.Count > 1 && orGroups.Any(hit => hit[0] == i);
            queryStatement.ShowRightParenthesis = orGroups.Count > 1 && orGroups.Any(hit => hit[hit.Count - 1] == i);
        }
    }

    /// <summary>
    /// Rebuilds the row's value choices from the attribute's declared enumerated values. Wildcard,
    /// all and invalid ids leave the list empty. Example: a Boolean attribute with no declared
    /// values gets "True" and "False" (bool.TrueString and FalseString).
    /// </summary>
    private void InitEnumeratedValues(FindViewQueryStatement queryStatement)
    {
        if (queryStatement.SelectedObjectType == null)
        {
            return;
        }

        var attributeId = GetQueryStatementAttributeId(queryStatement);
        if (attributeId == DynamicAttributeId.InvalidId || attributeId == DynamicAttributeId.WildcardId || attributeId == DynamicAttributeId.AllId)
        {
            queryStatement.EnumeratedValues.Clear();
            return;
        }

        var selectedObjectType = FindTypeByDisplayName(queryStatement.SelectedObjectType.DisplayText);
        var attr = selectedObjectType.GetAttribute(attributeId);

        // Add Enumerated values if applicable
        queryStatement.EnumeratedValues.Clear();

        if (attr.PossibleEnumeratedValues != null)
        {
            foreach (var enumValue in attr.PossibleEnumeratedValues)
            {
                queryStatement.EnumeratedValues.Add(enumValue.ToString());
            }
        }

        //A special case where we need to populate values for our boolean attributes as they are not enumerated attributes per se.
        if (queryStatement.EnumeratedValues.Count == 0 && attr.DataType == typeof(Boolean))
        {
            queryStatement.EnumeratedValues.Add(bool.TrueString);
            queryStatement.EnumeratedValues.Add(bool.FalseString);
        }
    }

    /// <summary>
    /// Fills values by scanning the editing-session objects, but only when the list is empty. Once
    /// filled, a row is not rescanned until InitEnumeratedValues clears it. Body objects are
    /// skipped. Non-null texts are deduplicated through the dictionary keys and then sorted with
    /// the default string comparison.
    /// </summary>
    private void UpdateEnumeratedValues(FindViewQueryStatement queryStatement)
    {
        if (queryStatement.EnumeratedValues.Count > 0)
        {
            return;
        }

        if (queryStatement.SelectedObjectType == null)
        {
            return;
        }

        var attributeId = GetQueryStatementAttributeId(queryStatement);
        if (attributeId == DynamicAttributeId.InvalidId || attributeId == DynamicAttributeId.WildcardId || attributeId == DynamicAttributeId.AllId)
        {
            return;
        }

        if (AppController.CadProduct == null)
        {
            return;
        }

        var typeId = FindTypeByDisplayName(queryStatement.SelectedObjectType.DisplayText).Id;
        var objectCollection = AppController.CadProduct.GetDynamicObjectCollectionForEditingSession(typeId);

        var startTime = DateTime.Now;
        var maxReadingDuration = new TimeSpan(0, 0, 1);

        var gatheredResults = new Dictionary<string, bool>();
        var delayTimeout = false;
        foreach (var obj in objectCollection)
        {
            if (obj is ICadBodyOccurrence || obj is ICadBody)
            {
                // doesn't get us anything, so skip it
                continue;
            }
            var thisValue = GetAttributeValueForEnumeratedValues(obj, attributeId);
            if (thisValue != null)
            {
                gatheredResults[thisValue] = true;
            }

            // The elapsed time is checked after each object is read, so the object that crosses
            // the one-second limit is still included. The marker entry added below also makes the
            // list non-empty, which blocks later rescans.
            if (DateTime.Now > startTime + maxReadingDuration)
            {
                delayTimeout = true;
                break;
            }
        }

        // fill up list (sorted) based on keys from dictionary
        foreach (var key in gatheredResults.Keys.OrderBy(s => s))
        {
            queryStatement.EnumeratedValues.Add(key);
        }

        if (delayTimeout)
        {
            queryStatement.EnumeratedValues.Add("---NOT ALL VALUES ARE SHOWN---");
        }

    }

    /// <summary>
    /// Default behavior is to use GetAttributeValueAsText(attributeId).
    /// </summary>
    protected virtual string GetAttributeValueForEnumeratedValues(IDynamicObject dynamicObject, DynamicAttributeId attributeId)
    {
        return dynamicObject.GetAttributeValueAsText(attributeId);
    }

    /// <summary>
    /// A new row copies the last row's object type, or else uses the first type from the filter. If
    /// that type yields no attribute, the component type is tried. If there is still none, null is
    /// returned and no row is added. Other defaults are no relationship, "and", no modifier, Equals
    /// and empty search text.
    /// </summary>
    private FindViewQueryStatement HandleViewModelAddNewQueryStatementRequest()
    {
        IDynamicObjectType selectedObjectType = null;
        if (ViewModel.QueryStatements.Count > 0)
        {
            selectedObjectType = FindTypeByDisplayName(ViewModel.QueryStatements[ViewModel.QueryStatements.Count - 1].SelectedObjectType.DisplayText);
        }

        if (selectedObjectType == null)
        {
            selectedObjectType = DynamicObjectTypeFilter.AllTypes.FirstOrDefault();
        }

        var dynamicAttributeType = GetAttributeSpecOrFirst(selectedObjectType);
        if (dynamicAttributeType == null)
        {
            //Fallback Case: the selected type lacks attributes, so try the component type instead
            selectedObjectType = StandardDynamicObjectTypes.ComponentType;
            dynamicAttributeType = GetAttributeSpecOrFirst(selectedObjectType);
        }
        if (dynamicAttributeType == null)
        {
            return null;
        }
        var lbaid = new LateBindingAttributeId(dynamicAttributeType.Id);
        return AddQueryStatementToView(QueryRelationship.None, selectedObjectType, lbaid, LogicalOperatorAnd, LogicalModifierNone, QueryOperator.Equals, "");
    }

    /// <summary>
    /// Prefers the published, occurrence, supplemental and view name attributes in that order, then
    /// the type's first own attribute. It returns null for a null type or a type with no own
    /// attributes.
    /// </summary>
    private static IDynamicAttributeType GetAttributeSpecOrFirst(IDynamicObjectType selectedObjectType)
    {
        if (selectedObjectType == null)
        {
            return null;
        }
        return selectedObjectType.GetOwnAttribute(StandardAttributeIds.PublishedName) ??
               selectedObjectType.GetOwnAttribute(StandardAttributeIds.OccurrenceName) ??
               selectedObjectType.GetOwnAttribute(StandardAttributeIds.SupplementalName) ??
               selectedObjectType.GetOwnAttribute(StandardAttributeIds.ViewName) ??
               selectedObjectType.OwnAttributes.FirstOrDefault();
    }

    /// <summary>
    /// Removing the last row immediately adds a fresh default row, so the list is never left empty.
    /// Otherwise IsFirst is recomputed so that only index 0 is marked first.
    /// </summary>
    private void HandleViewModelRemoveQueryStatementRequest(FindViewQueryStatement queryStatement)
    {
        ViewModel.QueryStatements.Remove(queryStatement);
        var queryStatementCount = ViewModel.QueryStatements.Count;
        if (queryStatementCount == 0)
        {
            HandleViewModelAddNewQueryStatementRequest();
            return;
        }

        for (var i = 0; i < queryStatementCount; i++)
        {
            ViewModel.QueryStatements[i].IsFirst = i == 0;
        }
    }

    /// <summary>
    /// Resolves the row's late-binding id against its object type. A row with no type yields the
    /// invalid id, which callers treat as having no values.
    /// </summary>
    private DynamicAttributeId GetQueryStatementAttributeId(FindViewQueryStatement queryStatement)
    {
        IDynamicObjectType objectType;
        var lateBindingAttributeId = GetQueryStatementLateBindingAttributeId(queryStatement, out objectType);
        var attributeId = new LateBindingAttributeIdResolver().GetAttributeId(objectType, lateBindingAttributeId);
        return attributeId;
    }

    /// <summary>
    /// A row with a chosen attribute uses that attribute's id. Otherwise the id is built from the
    /// type id and the name kept by AddQueryStatementToView when the attribute could not be
    /// matched.
    /// </summary>
    private LateBindingAttributeId GetQueryStatementLateBindingAttributeId(FindViewQueryStatement queryStatement, out IDynamicObjectType objectType)
    {
        if (queryStatement.SelectedObjectType == null)
        {
            objectType = null;
            return new LateBindingAttributeId(DynamicAttributeId.InvalidId);
        }

        objectType = FindTypeByDisplayName(queryStatement.SelectedObjectType.DisplayText);
        if (queryStatement.Attribute != null)
        {
            return new LateBindingAttributeId(queryStatement.Attribute.AttributeId);
        }

        // We can use the AttributeName because dynamic attributes do not have "linking" attributes.
        return LateBindingAttributeIdResolver.CreateLateBindingAttributeId(objectType.Id, queryStatement.AttributeName);
    }

    /// <summary>
    /// A group is opened for the first token and for every "or" row, so consecutive "and" rows
    /// share a group. Example: rows A, and B, or C give the groups {A, B} and {C}, which matches
    /// the parenthesis display. An empty row list yields an empty, non-null query.
    /// </summary>
    protected QueryExpression GetCurrentQueryExpressionFromView()
    {
        var query = new QueryExpression();

        foreach (var queryStatement in ViewModel.QueryStatements)
        {
            if (queryStatement.LogicalOperator == LogicalOperatorOr || query.IsEmpty)
            {
                query.AddGroup();
            }

            var columnSpecification = queryStatement.ColumnSpecification;
            IDynamicObjectType objectType;
            var lateBindingAttributeId = GetQueryStatementLateBindingAttributeId(queryStatement, out objectType);
            var queryToken = new QueryToken
            {
                Relationship = QueryRelationshipHelper.GetRelationshipFromDisplayText(queryStatement.Relationship.DisplayText),
                ObjectTypeId = objectType != null ? objectType.Id : DynamicObjectTypeId.InvalidId,
                Lbaid = lateBindingAttributeId,
                Not = !string.IsNullOrEmpty(queryStatement.Not),
                Operator = QueryOperatorHelper.GetOperatorFromDisplayText(queryStatement.QueryOperator),
                SearchText = queryStatement.SearchText,
                ColumnSpecification = columnSpecification == null ? null : new AttributeIdAndColumnName(columnSpecification.AttributeId, columnSpecification.ColumnName)
            };
            query.AddToken(queryToken);
        }

        return query;
    }

    /// <summary>
    /// The workspace type is excluded from the type choices, and every QueryRelationship value is
    /// offered. IsFirst is computed before the row is added. The row is appended only after it is
    /// fully set up, so the ItemAdded handler sees a complete row.
    /// </summary>
    protected FindViewQueryStatement AddQueryStatementToView(QueryRelationship relationship, IDynamicObjectType objectType, LateBindingAttributeId lbaid, string logicalOperator, string not, QueryOperator queryOperator,
        string searchText)
    {
        var availableTypes = new BindingList<FindViewSimpleListItem>();
        foreach (var objectTypeChoice in DynamicObjectTypeFilter.AllTypes.Where(o => o != StandardDynamicObjectTypes.WorkspaceType))
        {
            availableTypes.Add(new FindViewSimpleListItem(objectTypeChoice.DisplayName));
        }

        var availableRelationships = new BindingList<FindViewSimpleListItem>();
        foreach (var relation in Enum.GetValues(typeof(QueryRelationship)))
        {
            availableRelationships.Add(new FindViewSimpleListItem(QueryRelationshipHelper.GetDisplayTextFromRelationship((QueryRelationship)relation)));
        }

        var queryStatement = new FindViewQueryStatement(viewModel, availableTypes, availableRelationships)
        {
            Relationship = new FindViewSimpleListItem(QueryRelationshipHelper.GetDisplayTextFromRelationship(relationship)),
            SelectedObjectType = new FindViewSimpleListItem(objectType.DisplayName),
            IsFirst = viewModel.QueryStatements.Count == 0,
            LogicalOperator = logicalOperator,
            Not = not,
            QueryOperator = QueryOperatorHelper.GetDisplayTextFromOperator(queryOperator),
            SearchText = searchText
        };

        // Must init available attributes list so that the attribute assigment below will work (otherwise we'd set the available attributes list to the single attribute we set on)
        UpdateQueryStatementAvailableAttributesList(queryStatement);

        // Resolve LBAID to non-LBAID
        var attributeId = new LateBindingAttributeIdResolver().GetAttributeId(objectType, lbaid);

        // Try to init the attribute from the available attributes
        var attribute = queryStatement.AvailableAttributes.FirstOrDefault(o => o.AttributeId == attributeId);
        // Attribute may end up null when the resolved id is not among the type's own attributes.
        // In that case only the name is kept.
        queryStatement.Attribute = attribute;

        if (attribute == null)
        {
            // No matching attribute, so keep the attribute name from the LBAID
            queryStatement.AttributeName = lbaid.AttributeName;
        }

        // We must have the final attr resolved for below
        InitEnumeratedValues(queryStatement);

        viewModel.QueryStatements.Add(queryStatement);
        return queryStatement;
    }

    /// <summary>
    /// Attributes on the standard data connector come first, since false sorts before true. The
    /// rest are ordered by connector display name and then by attribute name. Names occurring more
    /// than once get the connector name appended, for example "Mass (ConnectorName)". The any and
    /// all entries always come last. The previous attribute is kept only if an equal entry still
    /// exists; otherwise it becomes null.
    /// </summary>
    private void UpdateQueryStatementAvailableAttributesList(FindViewQueryStatement queryStatement)
    {
        var attributeList = FindTypeByDisplayName(queryStatement.SelectedObjectType.DisplayText).OwnAttributes.ToArray();

        //Group ordering and naming convention:
        //  (Group #1) <attributes of well-known datatypes>
        //  (Group #2) <attributes of dynamic/extended datatypes>
        //      {Name} ({Schema})
        //  followed by the "any" and "all" attribute entries

        //What we are doing here is simply preventing similarly named attribs from showing up be confusing
        //Because of this rule: Within a single dynamic object, you cannot overload an attribute name, even if the attribute is layered.
        //Access this data by creating a duplicate count HashMap
        var displayNameCount = new Dictionary<string, int>();
        foreach (var attrib in attributeList)
        {
            if (!displayNameCount.ContainsKey(attrib.DisplayName))
                displayNameCount.Add(attrib.DisplayName, 1);
            else
                displayNameCount[attrib.DisplayName]++;
        }

        var sortedAttributes = new List<FindViewAttribute>(
            from attr in attributeList
            select new {
                attr = attr,
                attributeDataConnector = attr.DataConnector
            } into anonAttrDataConnector
            let displayName = anonAttrDataConnector.attr.DisplayName
            orderby anonAttrDataConnector.attributeDataConnector.Id != KnownDataConnectorIds.Standard, anonAttrDataConnector.attributeDataConnector.DisplayName, displayName 
            select new FindViewAttribute(anonAttrDataConnector.attr.Id, displayNameCount.ContainsKey(displayName) && displayNameCount[displayName] > 1 ? displayName + " (" + anonAttrDataConnector.attributeDataConnector.DisplayName + ")" : displayName))
                                       {
                                           new FindViewAttribute(DynamicAttributeId.WildcardId, AnyAttribute),
                                           new FindViewAttribute(DynamicAttributeId.AllId, AllAttributes)
                                       };

        var oldAttr = queryStatement.Attribute;
        RebuildBindingList(sortedAttributes, queryStatement.AvailableAttributes);
        queryStatement.Attribute = sortedAttributes.Contains(oldAttr) ? oldAttr : null;
    }

    /// <summary>
    /// Clearing raises a reset event, and the handler then recomputes parentheses over an empty
    /// list before the default row is added. The relationship column is shown only when the type
    /// filter includes the occurrence type.
    /// </summary>
    public void ResetQueryStatements()
    {
        ClearQueryStatements();
        HandleViewModelAddNewQueryStatementRequest();

        ViewModel.RelationshipVisibility = DynamicObjectTypeFilter.AllTypes.Contains(StandardDynamicObjectTypes.OccurrenceType) ? Visibility.Visible : Visibility.Collapsed;
    }
}
