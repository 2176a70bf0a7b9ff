/*
 * Holds the arguments of a command that adds attributes: a connector id, a list of attribute
 * settings records and a set of command options. Each record pairs one attribute id with the
 * object types it applies to and an optional data type. The records and options are stored in XML.
 * Writing always uses format "1", with one ApplyTo element per object type. Reading also accepts
 * an older layout that uses boolean flags for the standard object types. Before a connector's
 * preferences are used, the options are copied into them through PreferenceOptionMapper, and
 * AcceptVisitor also copies them back afterwards.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Serialization;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using System.Globalization;
using System.Linq;
using System;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// Arguments to AddAttributes.
    /// </summary>
    [XmlType(TypeName = "AddAttributesCmdArgs")]
    public class AddAttributesCmdArgs : CadCommandArgs, IAddAttributesCmdArgs, IArgsWithOptions
    {
        #region Fields (5)

        /// <summary>
        /// Callers change this list only through AddAttribute, ClearAttributeRecords and the two
        /// Remove methods. Clone replaces it with copies so that clones don't share records.
        /// </summary>
        private List<AttributeSettingsRecord> attributeRecords =
            new List<AttributeSettingsRecord>();

        /// <summary>
        /// Contains additional options defined by the Attribute Data Connector
        /// </summary>
        private ICommandOptions options = new CommandOptions();

        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="commandName">Command name</param>
        public AddAttributesCmdArgs(string commandName)
            : base(commandName)
        {
        }

        #endregion Constructors

        /// <summary>
        /// Finds the connector by scanning every attribute of every standard object type for one
        /// created by this ActionId. The break leaves only the inner loop, so scanning goes on
        /// through the other object types, and the last matching type decides the result.
        /// </summary>
        public IAttributeDataConnector GetDataConnector()
        {
            IAttributeDataConnector dataConnector = null;
            foreach (IDynamicObjectType objectType in StandardDynamicObjectTypes.AllTypes)
            {
                foreach (IDynamicAttributeType attributeType in objectType.Attributes)
                {
                    if (attributeType.HasCreatingActionId(ActionId))
                    {
                        dataConnector = attributeType.DataConnector;
                        break;
                    }
                }
            }
            // The factory lookup by DataConnectorId is the fallback and may also return null. Only
            // a connector found this way gets this command's options pushed into its preferences.
            if (dataConnector == null)
            {
                dataConnector = CoreToolkitFactory.Instance.GetAttributeDataConnector(DataConnectorId);
                if (dataConnector?.Preferences!=null)
                    PreferenceOptionMapper.SetPreferencesFromOptions(this, dataConnector.Preferences);
            }
            return dataConnector;
        }

        #region Methods (5)

        #region Public Methods (9)

        /// <summary>
        /// Only the options take part in variable substitution. If Preprocess hands back the same
        /// options instance, nothing changed and this object is reused. Otherwise a deep clone gets
        /// the new options, so the original stays untouched.
        /// </summary>
        public override ICommandArgs Preprocess(IDictionary<string,string> preprocessorVariables)
        {
            var preprocessor = new ScriptPreprocessor(preprocessorVariables);
            var resultOptions = this.options.Preprocess(preprocessor);
            if (resultOptions == options)
                return this; 

            var result = (AddAttributesCmdArgs)this.Clone();
            result.options = resultOptions;

            return result;
        }

        /// <summary>
        /// List of records that define attributes and their settings.  Each record can apply to 
        /// multiple different object types.
        /// </summary>
        public IList<AttributeSettingsRecord> AttributeRecords
        {
            // The read-only wrapper stops callers from adding or removing records directly.
            get { return attributeRecords.AsReadOnly(); }
        }

        /// <summary>
        /// Returns all attributes/object types specified in the settings records.
        /// </summary>
        public IEnumerable<DynamicObjectTypeAttributeIdTuple> AttributeTuples
        {
            // Builds a new flat list on every access by joining each record's tuples in record
            // order. Duplicates across records are kept.
            get
            {
                List<DynamicObjectTypeAttributeIdTuple> tuples = new List<DynamicObjectTypeAttributeIdTuple>();
                foreach (AttributeSettingsRecord record in this.attributeRecords)
                {
                    tuples.AddRange(record.ToTuples());
                }
                return tuples;
            }
        }

        public AttributeDataConnectorId DataConnectorId { get; set; }

        /// <summary>
        /// There is no duplicate check, so the same attribute id can end up in several records.
        /// </summary>
        public void AddAttribute(AttributeSettingsRecord record)
        {
            attributeRecords.Add(record);
        }

        public void ClearAttributeRecords()
        {
            attributeRecords.Clear();
        }

        public void RemoveAttribute(DynamicAttributeId attributeId)
        {
            // Removes every record with this attribute id, not just the first one.
            attributeRecords.RemoveAll((item) => item.AttributeId == attributeId);
        }

        public void RemoveObjectType(DynamicObjectTypeAttributeIdTuple tuple)
        {
            // Iterates over an array snapshot, because removing an emptied record from the list
            // while enumerating the list itself would throw. A record that loses its last tuple is
            // dropped so that no record with zero object types remains.
            foreach (AttributeSettingsRecord record in attributeRecords.ToArray())
            {
                record.RemoveTuple(tuple);
                if (record.TupleCount == 0)
                {
                    attributeRecords.Remove(record);
                }
            }
        }

        #endregion Public Methods

        #region Protected Methods (2)

        /// <summary>
        /// Implementation of clone.
        /// </summary>
        /// <returns>A deep copy of this object.</returns>
        public override ICommandArgs Clone()
        {
            // MemberwiseClone copies DataConnectorId and the base fields. The records and options
            // are then replaced, because a shallow copy would share them with this instance.
            AddAttributesCmdArgs clone = (AddAttributesCmdArgs)MemberwiseClone();
            clone.attributeRecords = this.attributeRecords.Select(r => r.DeepCopy()).ToList();
            // The clone gets a fresh CommandOptions filled by DeepCopy, so setting an option on
            // the clone does not affect the source.
            clone.options = new CommandOptions();
            clone.options.DeepCopy(this.options);
            return clone;
        }

        /// <summary>
        /// Expects a DataConnectorId element, then an Attributes element holding Attribute
        /// children, then an Options sibling. The order matters, because the reader only moves
        /// forward.
        /// </summary>
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            reader.ReadToFollowing("DataConnectorId");
            this.DataConnectorId = new AttributeDataConnectorId(reader.ReadElementContentAsString());

            // If the reader already sits on Attributes, ReadToFollowing would skip past it, so the
            // search runs only when it is elsewhere.
            if (!reader.IsStartElement("Attributes"))
                reader.ReadToFollowing("Attributes");
            if (!reader.IsEmptyElement)
            {
                // Any Version other than "1", including a missing attribute, selects the old
                // flag-based layout.
                var readOldXml = reader.GetAttribute("Version") != "1";

                reader.ReadToDescendant("Attribute");
                while (reader.Name == "Attribute")
                {
                    DynamicAttributeId attributeId = new DynamicAttributeId(reader.GetAttribute("AttributeId"));

                    string dataType = reader.GetAttribute("DataType");
                    // Without a DataType attribute the record's type stays null.
                    Type type = dataType != null
                        ? AttributeXmlHelpers.GetTypeFromOptimizedString(dataType)
                        : null;

                    //There was a late stage refactoring here which stopped us depending on the length of the ObjectTypes list and
                    //instead explicitly reading lots of attribs separately
                    //However, we need to handle old XML here
                    var tuples = new List<DynamicObjectTypeAttributeIdTuple>();
                    if (readOldXml)
                    {
                        // A missing flag counts as false, and text that is not a boolean makes
                        // bool.Parse throw. For example, ComponentSelected="true" with
                        // PmiSelected="true" gives two tuples: ComponentType and GdtType.
                        bool workspaceSelected = GetAttributeValue(reader, "WorkspaceSelected", false);
                        bool componentSelected = GetAttributeValue(reader, "ComponentSelected", false);
                        bool instanceSelected = GetAttributeValue(reader, "InstanceSelected", false);
                        bool occurrenceSelected = GetAttributeValue(reader, "OccurrenceSelected", false);
                        bool pmiSelected = GetAttributeValue(reader, "PmiSelected", false);
                        if (workspaceSelected)
                            tuples.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.WorkspaceType.Id, attributeId));
                        if (componentSelected)
                            tuples.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.ComponentType.Id, attributeId));
                        if (instanceSelected)
                            tuples.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.InstanceType.Id, attributeId));
                        if (occurrenceSelected)
                            tuples.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.OccurrenceType.Id, attributeId));
                        if (pmiSelected)
                            tuples.Add(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.GdtType.Id, attributeId));
                    }
                    else
                    {
                        // An empty Attribute element yields no tuples. ReadElementString moves
                        // past each ApplyTo, and MoveToContent skips whitespace so that the loop
                        // test sees the next element's name.
                        if (!reader.IsEmptyElement)
                        {
                            reader.ReadToDescendant("ApplyTo");
                            while (reader.Name == "ApplyTo")
                            {
                                tuples.Add(new DynamicObjectTypeAttributeIdTuple(new DynamicObjectTypeId(reader.ReadElementString()), attributeId));
                                reader.MoveToContent();
                            }
                        }
                    }

                    // A record is added even when it has no tuples.
                    this.AddAttribute(new AttributeSettingsRecord(attributeId, tuples, type));

                    // Steps past the end of the current Attribute and any whitespace, so the loop
                    // test sees the next sibling. The loop ends when the name is no longer
                    // "Attribute", for example at the closing Attributes tag.
                    reader.Read();
                    while (reader.NodeType == XmlNodeType.Whitespace)
                    {
                        reader.Read();
                    }
                }
            }

            // Options must follow as a sibling, otherwise reading fails with a plain Exception.
            if (!reader.ReadToNextSibling("Options"))
                throw new Exception("Error parsing CAX file: Options element for add attributes command args not found.");

            this.options.ReadXml(reader, scriptVersion);
        }

        /// <summary>
        /// Returns the default only when the attribute is absent. Text that is present but not a
        /// boolean throws a FormatException.
        /// </summary>
        private static bool GetAttributeValue(XmlReader reader, string attributeName, bool defaultValue)
        {
            string value = reader.GetAttribute(attributeName);
            return value != null ? bool.Parse(value) : defaultValue;
        }

        /// <summary>
        /// Writes in the same order that OnReadXml reads. Version "1" makes a later read use the
        /// ApplyTo branch. DataType is written only when it is set.
        /// </summary>
        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteElementString("DataConnectorId", this.DataConnectorId.ToString());

            writer.WriteStartElement("Attributes");
            //Future versions should increase this "Version" to reflect the addition of new items to the xml
            writer.WriteAttributeString("Version", "1");
            foreach (AttributeSettingsRecord settingRecord in this.attributeRecords)
            {
                writer.WriteStartElement("Attribute");
                writer.WriteAttributeString("AttributeId", settingRecord.AttributeId.ToString());

                if (settingRecord.DataType != null)
                {
                    writer.WriteAttributeString("DataType", AttributeXmlHelpers.GetOptimizedTypeString(settingRecord.DataType));
                }

                //could optimise saving wildcard into a single Wildcard element instead of TupleCount items, but this saves 
                // us effort converting wildcard to cax file format workspace, Component, etc 
                var tuples = settingRecord.ToTuples();
                foreach (var tuple in tuples)
                {
                    writer.WriteElementString("ApplyTo", tuple.ObjectTypeId.ToString());
                }

                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            this.options.WriteXml(writer);
        }

        #endregion Protected Methods

        #region Public Methods (5)

        /// <summary>
        /// Impletentation of the Matches method to determine if two instances of
        /// this class are equal.
        /// </summary>
        /// <param name="arg">Instance to test.</param>
        /// <returns>Return true if both instances are equal.</returns>
        public override bool Matches(ICommandArgs arg)
        {
            // Only the connector id and ActionId are compared, so two instances with different
            // records or options still match.
            AddAttributesCmdArgs argsToMatch = arg as AddAttributesCmdArgs;
            //attribute settings records intentionally not matching as this command has a 'default action id' of zero and
            //in the recipe, attributes can be added/removed on a per object type basis. in this loop we only care
            //about the total name and not how many different types it is added to
            return argsToMatch != null &&
                DataConnectorId == argsToMatch.DataConnectorId &&
                ActionId == argsToMatch.ActionId;
        }

        /// <summary>
        /// Member ToString override.
        /// </summary>
        /// <returns>A string representation of this object.</returns>
        public override string ToString()
        {
            // The invariant culture keeps the text the same on every locale.
            return String.Format(CultureInfo.InvariantCulture, "{0} DataConnectorId='{1}'", GetType().Name, DataConnectorId);
        }

        #endregion Public Methods

        #endregion Methods

        #region IArgsWithOptions

        /// <summary>
        /// This and the following option members pass straight through to the options object.
        /// </summary>
        public int OptionsCount
        {
            get { return options.Count; }
        }

        public object GetOption(string key)
        {
            return options.Get(key);
        }

        public void SetOption(string key, object value)
        {
            options.Set(key, value);
        }

        public bool HasOption(string key)
        {
            return options.HasOption(key);
        }

        public ListDictionary GetOptionsListDictionary()
        {
            return options.CreateListDictionary();
        }

        public void RemoveOption(string key)
        {
            options.Remove(key);
        }

        /// <summary>
        /// Returns the live options instance, so changes made through it change this command.
        /// </summary>
        public ICommandOptions GetOptions()
        {
            return options;
        }

        #endregion

        #region IDynamicAttributeUsageRecord

        /// <summary>
        /// Pushes the options into the connector's preferences before asking for the usages. If
        /// there is no connector or no preferences, an empty read-only list is returned.
        /// </summary>
        public override IEnumerable<AttributeUsage> GetAttributeUsages()
        {
            var connector = CoreToolkitFactory.Instance.GetAttributeDataConnector(DataConnectorId);
            ICoreApplicationSettings preferences = null;
            if (connector!=null)
                preferences = connector.Preferences;

            if (preferences!=null)
            {
                PreferenceOptionMapper.SetPreferencesFromOptions(this, preferences);
                return preferences.GetAttributeUsages();
            }

            return new List<AttributeUsage>(0).AsReadOnly();
        }
        #endregion

        /// <summary>
        /// Throws if the connector can't be loaded. Otherwise it copies options to preferences,
        /// lets the visitor walk the preferences, and then copies the preferences back into the
        /// options, so the options keep any changes the visitor made.
        /// </summary>
        public override void AcceptVisitor(IRecipeVisitor visitor)
        {
            var connector = CoreToolkitFactory.Instance.GetAttributeDataConnector(DataConnectorId);
            if (connector == null)
                throw new Exception(string.Format("An Attribute Data Connector that was used by the recipe (action ID {0}, connector id {1}) could not be loaded.",
                    ActionId, DataConnectorId));

            if (connector?.Preferences!=null)
            {
                PreferenceOptionMapper.SetPreferencesFromOptions(this, connector.Preferences);
                connector.Preferences.AcceptVisitor(ActionInfo, FormatId.InvalidId, visitor);
                PreferenceOptionMapper.SetOptionsFromPreferences(this, connector.Preferences);
            }
        }
    }
}
