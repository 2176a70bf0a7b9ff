using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Utility;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Factory;

namespace Selmevex.Core.Framework.Documents.Script.CommandArgs
{
    /// <summary>
    /// Arguments for a command used to change the file's properties: Author, Title, Description, etc
    /// </summary>
    public class ChangeAttributesCommandArgs : FingerprintBasedCommandArgs, IChangeAttributesCommandArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeAttributesCommandArgs"/> class.
        /// </summary>
        /// <param name="commandName">Name of the command.</param>
        public ChangeAttributesCommandArgs(string commandName)
            : base(commandName)
        {
            // InvalidId means no object-type filter; OnWriteXml omits the ApplicableObjectTypeId
            // attribute while it holds this value, so a default-constructed instance round-trips
            // without it.
            this.ApplicableObjectTypeId = DynamicObjectTypeId.InvalidId;
        }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public ISetAttributesData Settings { get; set; } = new SetAttributesData();


        /// <summary>
        /// Gets or sets the applicable object type id.
        /// </summary>
        /// <value>The applicable object type id.</value>
        public DynamicObjectTypeId ApplicableObjectTypeId { get; set; }

        /// <summary>
        /// Gets an enumeration of the modified attribute values.
        /// </summary>
        /// <value>The modified attributes.</value>
        public IEnumerable<ModifiedAttributeValue> AttributeValues => Settings.AttributeValues;

        /// <summary>
        /// Gets the attributes to be deleted.
        /// </summary>
        /// <value>The deleted attributes.</value>
        public IEnumerable<LateBindingAttributeId> DeletedAttributes => Settings.DeletedAttributes;

        /// <summary>
        /// Adds or updates an attribute value to the list of modified attributes. If the value is already in the list, it will be updated with the new value given as input.
        /// </summary>
        public void AddOrUpdateAttributeValue(ModifiedAttributeValue modifiedAttributeValue)
        {
            Settings.AddOrUpdateAttributeValue(modifiedAttributeValue);
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <param name="attributeId">The attribute id.</param>
        /// <returns></returns>
        public ModifiedAttributeValue GetAttributeValue(DynamicAttributeId attributeId)
        {
            return Settings.GetAttributeValue(attributeId);
        }

        /// <summary>
        /// Removes the attribute value by id.
        /// </summary>
        /// <param name="attributeId">The attribute id.</param>
        public void RemoveAttributeValueById(DynamicAttributeId attributeId)
        {
            Settings.RemoveAttributeValueById(attributeId);
        }

        /// <summary>
        /// Called by CreoCommandArgs when it is time to read specific commandargs data from the XML file. <see cref="M:CreoCommandArgs.ReadXml"/>.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="scriptVersion">Script file version.</param>
        protected override void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            // skip-down to ID element
            if (reader.ReadToDescendant("ID"))
            {
                // We upgrade differently based on whether the file version is following the older versioning scheme (creo3.0) 
                // or the new self-describing scheme with SetCadName and SetPublishedName (creo3.2)
                string fileVersion = reader.GetAttribute("v");

                // check to see if we have file object type information and grab it if so
                string objectTypeId = reader.GetAttribute("ApplicableObjectTypeId");
                if (objectTypeId != null)
                {
                    this.ApplicableObjectTypeId = new DynamicObjectTypeId(objectTypeId);
                }

                // get the entity-specific fingerprint
                this.Fingerprint = fingerprintCatalog.GetFingerprint(reader.ReadElementContentAsString());
                // Only an ID written with v="1" keeps a root fingerprint as is; any other or
                // absent version swaps the root for a workspace fingerprint. OnWriteXml always
                // writes v="1", so a rewritten script keeps its root.
                if (fileVersion != "1" && this.Fingerprint.IsRoot)
                {
                    // Replace the root file identifier with a workspace fingerprint
                    this.Fingerprint = new WorkspaceFingerprint();
                }
            }
            else
            {
                // A missing ID element is fatal, because every later step targets the entity this
                // fingerprint names.
                throw new Exception("Error parsing CAX file: ID element for ChangeAttributesCommandArgs was not found.");
            }

            // skip-over whitespace
            while (reader.NodeType == XmlNodeType.Whitespace)
            {
                // ReadElementContentAsString leaves the reader just past the ID element, so
                // indentation has to be stepped over before the next element name can be checked.
                reader.Read();
            }

            // A NameAttribute element marks the legacy layout that held only a published name;
            // anything else is handed to the settings reader.
            if (reader.Name == "NameAttribute")
            {
                // Upgrade from legacy script content
                UpgradeFromOldVersion(reader.ReadElementString());
            }
            else
            {
                this.Settings.ReadXml(reader);
            }
        }

        /// <summary>
        /// Upgrades from old version.
        /// </summary>
        /// <param name="nameAttribute">The name attribute.</param>
        private void UpgradeFromOldVersion(string nameAttribute)
        {
            // The legacy name becomes a string-typed PublishedName change, so old scripts run
            // through the same attribute path as new ones.
            Settings.AddOrUpdateAttributeValue(new ModifiedAttributeValue(StandardAttributeIds.PublishedName, typeof(string), nameAttribute));
        }

        /// <summary>
        /// Called by CreoCommandArgs when it is time to write specific commandargs data to the XML file. <see cref="M:CreoCommandArgs.WriteXml"/>.
        /// </summary>
        /// <param name="writer"></param>
        protected override void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            // write entity-specific fingerprint
            writer.WriteStartElement("ID");
            writer.WriteAttributeString("v", "1");
            // The attribute is written only when a filter is set, matching the null check in
            // OnReadXml.
            if (this.ApplicableObjectTypeId != DynamicObjectTypeId.InvalidId)
            {
                writer.WriteAttributeString("ApplicableObjectTypeId", this.ApplicableObjectTypeId.ToString());
            }
            writer.WriteString(fingerprintCatalog.AddToOrUpdateCatalog(this.Fingerprint));
            writer.WriteEndElement();

            Settings.WriteXml(writer);
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public override ICommandArgs Clone()
        {
            // MemberwiseClone alone would share the Settings object between copies; DeepCopy
            // replaces it with a clone so edits to one copy do not reach the other.
            ChangeAttributesCommandArgs clone = (ChangeAttributesCommandArgs)this.MemberwiseClone();
            clone.DeepCopy(this);
            return clone;
        }

        /// <summary>
        /// Prepares for query.
        /// </summary>
        public override void PrepareForQuery(ICadProduct product, ICadEntity[] resultSet, out IEnumerable<ICadEntity> targetedEntities, out Action<ICommandArgs, ICadEntity> setupArgsAction, out Func<ICadCommand> createCommandFunc)
        {
            EntityConverter converter = new EntityConverter(this.ApplicableObjectTypeId);
            // The converter may return null for entities that do not fit ApplicableObjectTypeId;
            // those are dropped rather than targeted.
            targetedEntities = resultSet.Select(converter.ConvertEntity).Where(e => e != null);
            setupArgsAction = (args, entity) =>
            {
                var changeArgs = (IChangeAttributesCommandArgs)args;
                ICoreFingerprint fingerprint;
                // Entities that cannot be given a generic core id fall back to their own
                // fingerprint and must then implement IFingerprintable, or the cast throws.
                if (!CoreEntityIdFactory.IsGenericCreationSupported(entity))
                {
                    fingerprint = entity.Fingerprint;
                }
                else
                {
                    fingerprint = new EntityIdFingerprint(CoreEntityIdFactory.CreateCoreEntityId(entity));
                }
                changeArgs.Fingerprint = fingerprint;
            };
            createCommandFunc = () => new ChangeAttributesCmd();
        }

        /// <summary>
        /// Copies all data from the input command args. The derived classes will need to override this
        /// method in order to copy their own specific data.
        /// </summary>
        /// <param name="inSource">source command args to copy data from</param>
        protected override void DeepCopy(ICadCommandArgs inSource)
        {
            ChangeAttributesCommandArgs source = (ChangeAttributesCommandArgs)inSource;

            this.Fingerprint = source.Fingerprint;
            // The fingerprint reference is shared, but the settings are cloned so the attribute
            // lists stay independent.
            this.Settings = source.Settings.Clone() as ISetAttributesData;
        }

        /// <summary>
        /// Gets all the attributes externally used by a script command.
        /// </summary>
        /// <value>A list of <see cref="AttributeUsage"/></value>
        public override IEnumerable<AttributeUsage> GetAttributeUsages()
        {
            var attributeUsages = new List<AttributeUsage>();
            var doc = CoreToolkitFactory.Instance.GetCadDocument();
            ICommandOutputArgs rbArgs = CoreCommandOutputArgs.SucceededArgs;
            // The fingerprint is rebound against the current document; entity is used below
            // without a null check, so this assumes the entity still resolves.
            var entity = Commands.CadCommand.RebindFingerprint(this.Fingerprint, doc, this, ref rbArgs);

            // The name stays empty when the entity has neither a published nor an occurrence name;
            // the usage text then shows ''.
            string entityName = String.Empty;
            if (entity.HasAttribute(StandardAttributeIds.PublishedName))
            {
                entityName = (string)entity.GetAttributeValue(StandardAttributeIds.PublishedName);
            }
            else if (entity.HasAttribute(StandardAttributeIds.OccurrenceName))
            {
                entityName = (string)entity.GetAttributeValue(StandardAttributeIds.OccurrenceName);
            }

            foreach (var attributeValue in this.AttributeValues)
            {
                var entityObjectType = entity.ObjectType;
                var entityObjectTypeAttributeIdTuple = new DynamicObjectTypeAttributeIdTuple(entityObjectType.Id, attributeValue.AttributeId);
                var attribute = entityObjectType.GetAttribute(attributeValue.AttributeId);
                // An attribute unknown to the entity's object type still gets a usage entry, with
                // an empty display name.
                var attributeUsage = new AttributeUsage(entityObjectTypeAttributeIdTuple, attribute != null ? attribute.DisplayName : String.Empty,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture, "Attribute value modified on entity '{0}'.", entityName));
                attributeUsages.Add(attributeUsage);
            }

            return attributeUsages;
        }

        /// <summary>
        /// Add a new args that was coming from a new fingerprint. If the merge succeed do not save the
        /// new command instead let this command merge the two command.
        /// </summary>
        /// <param name="args">Args to merge from.</param>
        /// <return>True is the merge succeed and false otherwise.</return>
        public override bool MergeFrom(ICommandArgs args)
        {
            var newArgs = (IChangeAttributesCommandArgs)args;
            foreach (ModifiedAttributeValue value in newArgs.AttributeValues)
            {
                // Values from the incoming args win: a value for the same attribute replaces this
                // one.
                this.AddOrUpdateAttributeValue(value);
            }

            // A None mode adopts the incoming mode and keys; a mode already set is never overwritten here,
            // and the branches below merge the key lists.
            if (this.Settings.DeleteAttributesMode == AttributeDeleteMode.None && newArgs.Settings.DeleteAttributesMode != AttributeDeleteMode.None)
            {
                this.Settings.DeleteAttributesMode = newArgs.Settings.DeleteAttributesMode;
                foreach (var key in newArgs.DeletedAttributes)
                {
                    this.Settings.AddOrUpdateDeletedAttribute(key);
                }
            }

            // Both selected: the deletion set becomes the union. Example: {A} with {B} deletes {A,
            // B}.
            if ((newArgs.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteSelected) &&
                (this.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteSelected))
            {
                // Take the selected attributes to delete from the current args
                foreach (var key in newArgs.DeletedAttributes)
                {
                    this.Settings.AddOrUpdateDeletedAttribute(key);
                }
            }
            else if ((newArgs.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteAllExcluding) &&
                     (this.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteAllExcluding))
            {
                // Remove the keys not in the current args
                foreach (var key in this.DeletedAttributes.ToArray())
                {
                    // Both excluding: only keys excluded by both stay protected. Example: keep {A,
                    // B} with keep {B, C} gives keep {B}.
                    if (!newArgs.DeletedAttributes.Contains(key))
                    {
                        this.Settings.RemoveDeletedAttribute(key);
                    }
                }
            }
            else if ((newArgs.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteSelected) &&
                     (this.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteAllExcluding))
            {
                foreach (var key in this.DeletedAttributes.ToArray())
                {
                    // Excluding with incoming selected: keys the new args delete lose protection.
                    // Example: keep {A, B} with delete {B} gives keep {A}.
                    if (newArgs.DeletedAttributes.Contains(key))
                    {
                        this.Settings.RemoveDeletedAttribute(key);
                    }
                }
            }
            else if ((newArgs.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteAllExcluding) &&
                     (this.Settings.DeleteAttributesMode == AttributeDeleteMode.DeleteSelected))
            {
                // Change to AllExcluding to merge the excluded keys
                var selected = this.DeletedAttributes.ToArray();
                // Selected with incoming excluding: the mode flips, and only keys protected by the
                // new args and not selected here stay protected. Example: delete {A} with keep {A,
                // B} gives keep {B}.
                this.Settings.ClearDeletedAttributes();
                this.Settings.DeleteAttributesMode = AttributeDeleteMode.DeleteAllExcluding;
                foreach (var key in newArgs.DeletedAttributes)
                {
                    if (!selected.Contains(key))
                    {
                        this.Settings.AddOrUpdateDeletedAttribute(key);
                    }
                }
            }

            // The merge always reports success; the cast above throws for args of another type.
            return true;
        }
    }
}
