/*
 * Holds a named query (its expression, category, result-logging flag and an ordered list of action
 * command arguments) and saves it to and loads it from script XML. Reading and writing use the
 * same layout: a Name element carrying two attributes, then the query, then one Action element per
 * action inside Actions. Each action read back is built by command name through a new command set,
 * and its fingerprint is cleared. Attribute usages are collected from the query tokens, and the
 * action list can be filtered, tested or pruned by command type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Interfaces;
using Selmevex.Core.Framework.Utility;
namespace Selmevex.Core.Framework.Documents.Script.CommandArgs;

public class QueryCmdArgs : CadCommandArgs, IQueryCmdArgs, ICadCommandArgs, ICommandArgs, IActionIdAuthority
{
    /// <summary>
    /// Keeps insertion order and allows duplicates; callers only see it through the read-only
    /// Actions wrapper.
    /// </summary>
    private readonly List<ICadCommandArgs> actions = new List<ICadCommandArgs>();

    public string Name { get; set; } = "";

    public QueryExpression Query { get; set; } = new QueryExpression();

    public QueryCategory Category { get; set; }

    public IEnumerable<ICadCommandArgs> Actions => actions.AsReadOnly();

    public bool LogNumberOfResults { get; set; }

    public QueryCmdArgs(string commandName)
        : base(commandName)
    {
    }

    public override IEnumerable<AttributeUsage> GetAttributeUsages()
    {
        LateBindingAttributeIdResolver lbaidResolver = new LateBindingAttributeIdResolver();
        // For each token in each token list, the object type is looked up by id and the token's
        // late-bound attribute is resolved on it; tokens whose attribute is null are dropped. The
        // label names the query, so Name "Parts" gives "Query 'Parts'".
        IEnumerable<AttributeUsage> objectUsages = from g1 in Query.Tokens.SelectMany((List<QueryToken> list) => list, (List<QueryToken> list, QueryToken token) => new { list, token })
                select new
                {
                    g1,
                    objectType = StandardDynamicObjectTypes.TypeById(g1.token.ObjectTypeId)
                } into e1
                select new
                {
                    e1,
                    att = e1.objectType.GetAttribute(lbaidResolver.GetAttributeId(e1.objectType, e1.g1.token.Lbaid))
                } into e2
                where e2.att != null
                select new AttributeUsage(new DynamicObjectTypeAttributeIdTuple(e2.e1.objectType.Id, e2.att.Id), e2.att.DisplayName, "Query '" + Name + "'") into dot
                select dot
            ;
        // A column token also reports the workspace attribute named by its column specification,
        // so one token can yield two usages.
        IEnumerable<AttributeUsage> columnUsages = from list in Query.Tokens
            from token in list
            where token.Operator == QueryOperator.Column
            let att = StandardDynamicObjectTypes.WorkspaceType.GetAttribute(token.ColumnSpecification.AttributeId)
            where att != null
            select new AttributeUsage(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.WorkspaceType.Id, token.ColumnSpecification.AttributeId), att.DisplayName, "Query '" + Name + "'");
        // Both sequences are deferred, so they read Query and Name only when enumerated.
        return objectUsages.Concat(columnUsages);
    }

    protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
    {
        // The flags are attributes of Name and must be read before ReadElementContentAsString
        // moves the reader past that element.
        reader.ReadToDescendant("Name");
        string logNumberOfResults = reader.GetAttribute("LogNumberOfResults");
        // A missing attribute means false; text that is not a boolean makes bool.Parse throw.
        LogNumberOfResults = logNumberOfResults != null && bool.Parse(logNumberOfResults);
        string category = reader.GetAttribute("Category");
        // A missing category falls back to Content; Enum.Parse is case-sensitive here and throws
        // on unknown names.
        Category = category == null ? QueryCategory.Content : ((QueryCategory)Enum.Parse(typeof(QueryCategory), category));
        Name = reader.ReadElementContentAsString();
        // After the Name content is read, the reader may already be on Query, and skipping ahead
        // in that case would miss it.
        if (!reader.IsStartElement("Query")) reader.ReadToNextSibling("Query");
        Query = new QueryExpression();
        Query.ReadXml(reader, scriptVersion);
        reader.ReadToNextSibling("Actions");
        if (!reader.ReadToDescendant("Action"))
        {
            return;
        }
        ICommandSet commandSet = new CoreCommandSet();
        do
        {
            string name = reader.GetAttribute("CommandName");
            // The name "RestructureProductCmd" is looked up as "CollapseAssemblyCmd".
            if (name == "RestructureProductCmd")
            {
                name = "CollapseAssemblyCmd";
            }
            ICadCommandArgs action = (ICadCommandArgs)commandSet.GetNewCommandInstance(name).CreateCommandArgs();
            action.ReadXml(reader, scriptVersion, fingerprintCatalog);
            if (action is IFingerprintBasedArgs fpa)
            {
                // The fingerprint is cleared after reading, and the writer stores an empty
                // fingerprint in its place.
                fpa.Fingerprint = null;
            }

            AddAction(action);
            // Skip moves past the whole Action element. The loop then continues at an adjacent
            // Action, or searches later siblings until the end tag of Actions.
            reader.Skip();
        }
        while (reader.IsStartElement("Action") || (reader.NodeType != XmlNodeType.EndElement && reader.ReadToNextSibling("Action")));
    }

    protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
    {
        writer.WriteStartElement("Name");
        writer.WriteAttributeString("LogNumberOfResults", LogNumberOfResults.ToString(CultureInfo.InvariantCulture));
        writer.WriteAttributeString("Category", Category.ToString());
        writer.WriteString(Name);
        writer.WriteEndElement();
        Query.WriteXml(writer);
        writer.WriteStartElement("Actions");
        foreach (ICadCommandArgs action in Actions)
        {
            WriteAction(writer, action, fingerprintCatalog);
        }

        writer.WriteEndElement();
    }

    private static void WriteAction(XmlWriter writer, ICadCommandArgs action, IFingerprintCatalog fingerprintCatalog)
    {
        writer.WriteStartElement("Action");
        writer.WriteAttributeString("CommandName", action.CommandName);
        if (action is IFingerprintBasedArgs fpa)
        {
            // This changes the action object held in the list, so after writing, its in-memory
            // fingerprint is an EmptyFingerprint.
            fpa.Fingerprint = new EmptyFingerprint();
        }

        action.WriteXml(writer, fingerprintCatalog);
        writer.WriteEndElement();
    }

    public override bool Matches(ICommandArgs arg)
    {
        // Only ActionId is compared; name, query and actions are ignored.
        return base.ActionId == arg.ActionId;
    }

    public void AddAction(ICadCommandArgs args)
    {
        actions.Add(args);
    }

    public bool RemoveActions(ECadCommandType commandType)
    {
        // Removes every matching action and returns true when at least one was removed.
        return actions.RemoveAll((ICadCommandArgs a) => a.CadCommandType == commandType) > 0;
    }

    public bool HasAction(ECadCommandType commandType)
    {
        return actions.Any((ICadCommandArgs a) => a.CadCommandType == commandType);
    }

    public IEnumerable<ICadCommandArgs> GetActions(ECadCommandType commandType)
    {
        // The filter is lazy, so it reflects later AddAction or RemoveActions calls, and changing
        // the list while enumerating throws.
        return actions.Where((ICadCommandArgs a) => a.CadCommandType == commandType);
    }
}
