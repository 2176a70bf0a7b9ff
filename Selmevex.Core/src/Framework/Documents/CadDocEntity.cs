using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Policy;
using System.Xml;
using System.Xml.Serialization;

using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Authorized namespaces:
    /// Selmevex.Core.Framework.CadDocument
    /// </summary>
    ///
    [Serializable]
    public abstract class CadDocEntity : ICadEntity,
        ICadVariant, IFingerprintable, IDynamicObject, IDeserializationCallback
    {
        /// <summary>
        /// Not serialized, so it is null after binary deserialization until OwnerCadDoc or
        /// SetOwnerCadDocNoUpdate assigns it; ChangeId, MakeNewId and FinishAttributeImport all
        /// read it.
        /// </summary>
        [NonSerialized] private ICadDocument ownerDoc;

        /// <summary>
        /// Reserved name for the root entity; SanitizeName rewrites a user-supplied "root" to
        /// "Root", so only the ForceSet* methods can produce this exact value.
        /// </summary>
        private const string RootAssemblyName= "root";

        // one per specialized CadDocEntity type (i.e. CadPartsList, etc)
        [NonSerialized] protected DynamicObject dynamicObject;

        /// <summary>
        /// Keyed by attribute id, null until the first imported value is added. It is serialized
        /// with the entity, which is why AttributeInfo is marked Serializable.
        /// </summary>
        protected Dictionary<DynamicAttributeId, AttributeInfo> importedAttributePairs;

        private string name = "";

        /// <summary>
        /// Written and read as an integer code in XML; Unknown is kept when a document has no
        /// refreshStatusCode attribute.
        /// </summary>
        private RefreshStatus refreshStatusCode = RefreshStatus.Unknown;
        private string refreshStatusMsg = "";

        public abstract EntityType TypeOfEntity
        {
            get;
        }

        /// <summary>
        /// Uses the given id when there is one; otherwise it draws a fresh id from the document,
        /// and leaves Id at 0 when no document is given.
        /// </summary>
        protected CadDocEntity(ICadDocument ownerDoc, int? id = null)
        {
            this.ownerDoc = ownerDoc;
            if (id.HasValue)
            {
                // ChangeId reads ownerDoc.HighestAllocatedId, so passing an explicit id requires a
                // non-null document, and ownerDoc has to be assigned above this call.
                ChangeId(id.Value);
            }
            else
            {
                // only if document is supplied then allocate ids, otherwise
                // this is being used as a blueprint version(used by forceful casting)
                if (ownerDoc != null)
                {
                    Id = ownerDoc.AllocateNewId();
                }
            }

            // ObjectType is abstract and is read here during base construction, so a derived
            // override runs before the derived constructor body has set any of its own fields.
            InitializeDynamicObject();
        }

        /// <summary>
        /// Unlike the other constructor, this one can refuse a null document, and it always takes a
        /// new id rather than accepting one.
        /// </summary>
        protected CadDocEntity(ICadDocument ownerDoc, string name, bool allowNullOwnerDoc)
        {
            if (!allowNullOwnerDoc && ownerDoc == null)
            {
                throw new ArgumentNullException("ownerDoc", "CadDocEntity ownerDoc should not be null.");
            }

            if (name != null)
            {
                // A null name skips sanitizing and keeps the default empty string.
                this.name = SanitizeName(name);
            }

            // only if document is supplied then allocate ids, otherwise
            // this is being used as a blueprint version(used by forceful casting)
            if (ownerDoc != null)
            {
                // Id is allocated before ownerDoc is stored; AllocateNewId is called on the
                // parameter, so the order does not matter here.
                Id = ownerDoc.AllocateNewId();
            }

            this.ownerDoc = ownerDoc;
            InitializeDynamicObject();
        }

        /// <summary>
        /// Replaces the id with a newly allocated one; this requires a document to be set.
        /// </summary>
        protected void MakeNewId()
        {
            Id= ownerDoc.AllocateNewId();
        }

        private int numberOfVariants = 1;
        /// <summary>
        /// No range check: the setter accepts zero or negative counts, and ActiveVariantKey is not
        /// checked against this value.
        /// </summary>
        public int NumberOfVariants
        {
            get { return numberOfVariants; }
            set { numberOfVariants = value; }
        }

        private int activeVariantKey = 0;
        /// <summary>
        /// Only rejects negatives; a key above NumberOfVariants - 1 is accepted as is.
        /// </summary>
        public int ActiveVariantKey
        {
            get { return activeVariantKey; }
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException("value", "Index was out of range. Must be non-negative");
                activeVariantKey = value;
            }
        }

        public void ResetActiveVariantKey()
        {
            // Makes the last variant active, e.g. with 3 variants the key becomes 2. With 0
            // variants the key becomes 0.
            activeVariantKey = Math.Max(0, NumberOfVariants - 1);
        }

        // ActionId either -1 if consumed or last contributers
        protected int actionId = -1;

        /// <summary>
        /// Virtual so derived types can redirect it; the base reads and writes the protected field,
        /// and AddImportedAttributeValue and BranchFromOriginal read that field directly.
        /// </summary>
        public virtual int ActionId
        {
            get
            {
                return actionId;
            }
            set
            {
                actionId = value;
            }
        }

        /// <summary>
        /// find the document that an entity belongs to 
        /// </summary>
        public ICadDocument OwnerCadDoc
        {
            get { return ownerDoc; }
            // Runs the OnSetOwnerDoc hook after the assignment, so overrides see the new document.
            set
            {
                ownerDoc = value;
                OnSetOwnerDoc();
            }
        }

        /// <summary>
        /// This method is for internal use (e.g. it is used by CadDocument.CopyFrom), and should not be
        /// normally used by external code.
        /// </summary>
        public void SetOwnerCadDocNoUpdate(ICadDocument cadDoc)
        {
           // Assigns the document without calling OnSetOwnerDoc.
           this.ownerDoc = cadDoc;
        }

        /// <summary>
        /// Put any logic that needs to run whenever the OwnerCadDoc is set here.
        /// </summary>
        protected virtual void OnSetOwnerDoc()
        {
           
        }

        /// <summary>
        /// Rebuilds the non-serialized dynamic object after binary deserialization; ownerDoc is
        /// still null at this point.
        /// </summary>
        public virtual void OnDeserialization(object sender)
        {
           InitializeDynamicObject();
        }

        /// <summary>
        /// Each call builds a new DynamicObject from ObjectType, replacing the previous instance
        /// and whatever it held.
        /// </summary>
        private void InitializeDynamicObject()
        {
            dynamicObject =
                new DynamicObject(ObjectType, this);
        }

        /// <summary>
        /// Writes the field directly, bypassing SanitizeName (which would turn "root" into "Root"),
        /// the fingerprint check and observer notification.
        /// </summary>
        public void ForceSetNameToBeRoot()
        {
            name= RootAssemblyName;
        }

        /// <summary>
        /// Sets Id directly rather than through ChangeId, so the document's highest allocated id is
        /// not raised by this call.
        /// </summary>
        public void ForceSetIdAndNameToBeRoot(int rootId)
        {
            name = RootAssemblyName;
            Id = rootId;
        }

        /// <summary>
        /// This should only be reassigned by derived classes that need to expose custom getters/setters for integer IDs.
        /// This should not be done by any code outside of a derived CadDocEntity class.
        /// </summary>
        /// <value>The id.</value>
        public int Id { get; private set; }

        /// <summary>
        /// The setter sanitizes first, then throws if the fingerprint has been read, and only then
        /// assigns and notifies. A rejected rename therefore leaves the name unchanged.
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                var valueToUse = SanitizeName(value);
                ValidateFingerprintModification();
                name = valueToUse;
                // Passes no owner id; NotifyObservers does nothing when the entity has no
                // document.
                NotifyObservers(null, DocUpdateType.CadEntityUpdate);
            }
        }

        /// <summary>
        /// Replaces " with ' and removes characters that are not valid for an xml attribute
        /// </summary>
        /// <param name="value">The unsanitized string.</param>
        /// <returns>The xml attribute-safe string.</returns>
        private static string SanitizeName(string value)
        {
            // Keeps ordinary names from ever equalling the reserved root name.
            if (value == RootAssemblyName)
            {
                value = "Root";
            }
            // Drops every character that XmlConvert.IsXmlChar rejects; a null value throws here,
            // which is why the constructor skips null names.
            value = string.Join(string.Empty, value.Where(XmlConvert.IsXmlChar));
            // For example the input a"b becomes a'b.
            return value.Replace('"', '\'');
        }

        /// <summary>
        /// Compares against the sanitized form of the argument. For example, an entity forced to
        /// the name "root" does not match MatchesName("root"), because the argument becomes "Root".
        /// </summary>
        public bool MatchesName(string value)
        {
            

            return name.Equals(SanitizeName(value));
        }

        /// <summary>
        /// Clears the lock that Fingerprint sets, so the Name setter will accept a rename again;
        /// the cached fingerprint itself is kept.
        /// </summary>
        public void ExcuseFingerprintModification()
        {
            fingerprintHasBeenAccessed = false;
        }

        /// <summary>
        /// This method should be called whenever an entity is merged or split, because account for the fact that an 
        /// entity is about to be referenced by multiple other entities.
        /// </summary>
        protected void BranchFromOriginal()
        {
            // Deep copy of attribute pairs since the update flow could be circumvented by client update functions.
            if (importedAttributePairs != null)
            {
                Dictionary < DynamicAttributeId, AttributeInfo > oldDictionary = importedAttributePairs;
                // The copy is presized to the old count; the old dictionary and its entries are
                // left untouched for whoever still references them.
                importedAttributePairs= new Dictionary<DynamicAttributeId, AttributeInfo>(oldDictionary.Count);
                foreach(KeyValuePair<DynamicAttributeId, AttributeInfo> p in oldDictionary)
                {
                    AttributeInfo value = p.Value;
                    // New AttributeInfo objects are made so that this branch no longer shares
                    // mutable instances with the original entity. Each copy takes this entity's
                    // current actionId, not the entry's old one, and IsSuppressed is carried
                    // over.
                    AttributeInfo item = new AttributeInfo(value.Value, actionId) { ImportFinished = value.ImportFinished, IsSuppressed = value.IsSuppressed };
                    // Stores the new copy under the same key, so every key is kept.
                    importedAttributePairs[p.Key] = item;
                }
            }

            // Both cached fingerprints are dropped, so the next Fingerprint or CgxFingerprint read
            // builds new ones for this branch.
            caxFingerprint = null;
            cgxFingerprint = null;
            fingerprintHasBeenAccessed = false;
            // Also gives the branch a fresh dynamic object built from ObjectType rather than
            // sharing the previous instance.
            InitializeDynamicObject();
        }


        /// <summary>
        /// One imported attribute entry. ActionId is fixed at construction; Value, ImportFinished
        /// and IsSuppressed can change later.
        /// </summary>
        [Serializable]
        protected class AttributeInfo
        {
            public AttributeInfo(object value, int actionId)
            {
                Value = value;
                ActionId = actionId;
            }

            public bool ImportFinished { set; get; }
            /// <summary>
            /// Get-only, so SetImportedAttributeValue can replace Value without changing which
            /// action created the entry.
            /// </summary>
            public int ActionId { get; }
            public object Value { set; get; }
            public bool IsSuppressed { set; get; }
        };

        /// <summary>
        /// Guards renames once Fingerprint has been read; ExcuseFingerprintModification and
        /// BranchFromOriginal clear the flag.
        /// </summary>
        protected void ValidateFingerprintModification()
        {
            if (fingerprintHasBeenAccessed)
            {
                throw new InvalidOperationException("The name cannot be changed after a fingerprint has been created because the id reference in the fingerprint will still resolve to this entity.");
            }
        }

        /// <summary>
        /// Call this to notify observers that this entity was modified
        /// </summary>
        public void NotifyObservers(int? ownerId, DocUpdateType docUpdateType)
        {
            if (ownerDoc == null) return; // null ownerDoc means this entity is not in any document yet
            // The update always lists just this entity's own Id.
            List<int> ids = new List<int> { Id };
            ownerDoc.DocModifyNotification(this, new DocUpdateArgs(ownerId, ids, docUpdateType));
        }

        #region ICadEntity Implementation

        


        /// <summary>
        /// Same value as Id.
        /// </summary>
        public int PrimaryId
        {
            get { return Id; }
        }

        /// <summary>
        /// Cached result of CreateFingerprint for the Fingerprint property.
        /// </summary>
        private ICoreFingerprint caxFingerprint;
        /// <summary>
        /// Cached result of CreateCgxFingerprint, separate from the one above even when both come
        /// from CreateFingerprint.
        /// </summary>
        private ICoreFingerprint cgxFingerprint;
        /// <summary>
        /// Set by every Fingerprint read, not by CgxFingerprint reads; it is what blocks renames.
        /// </summary>
        private bool fingerprintHasBeenAccessed;

        protected abstract ICoreFingerprint CreateFingerprint();
        /// <summary>
        /// Builds the fingerprint on first access and returns the cached instance afterwards.
        /// </summary>
        public virtual ICoreFingerprint Fingerprint
        {
            get
            {
                if (caxFingerprint==null)
                {
                    caxFingerprint = CreateFingerprint();
                }
                // Set on every read, including the first, so even a single read locks the name.
                fingerprintHasBeenAccessed = true;
                return caxFingerprint;
            }
        }

        /// <summary>
        /// Lazily cached like Fingerprint, but reading it does not lock the name.
        /// </summary>
        public virtual ICoreFingerprint CgxFingerprint
        {
            get
            {
                if (cgxFingerprint == null)
                {
                    cgxFingerprint = CreateCgxFingerprint();
                }

                return cgxFingerprint;
            }
        }

        /// <summary>
        /// The default builds a second instance through CreateFingerprint, distinct from the
        /// Fingerprint cache.
        /// </summary>
        protected virtual ICoreFingerprint CreateCgxFingerprint()
        {
            return CreateFingerprint();
        }
        #endregion

        /// <summary>
        /// Reads XML version 3 and 4
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="documentVersion">The version from the header</param>
        /// <param name="fingerprintCatalog"></param>
        public virtual void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // Each MoveToAttribute is followed by a read of that attribute's content; id, name,
            // numberOfVariants and activeVariant are read unconditionally, while isNew and the
            // refresh fields are optional.
            reader.MoveToAttribute("id");
            // Goes through ChangeId so the document's highest allocated id covers ids loaded from
            // file.
            ChangeId(reader.ReadContentAsInt());
            reader.MoveToAttribute("name");
            // Assigned directly, bypassing SanitizeName and the fingerprint lock.
            name = reader.ReadContentAsString();
            string isNewStr= reader.GetAttribute("isNew");
            // bool.Parse accepts the "True"/"False" text that WriteXml produces; when the
            // attribute is absent IsNew keeps its current value.
            if(isNewStr != null) IsNew = bool.Parse(isNewStr);
            reader.MoveToAttribute("numberOfVariants");
            NumberOfVariants = reader.ReadContentAsInt();
            reader.MoveToAttribute("activeVariant");
            // The property setter throws on a negative value from the file.
            ActiveVariantKey = reader.ReadContentAsInt();

            // Optional attributes; when they are missing the current status and message are kept.
            if (reader.MoveToAttribute("refreshStatusCode")) 
                refreshStatusCode = (RefreshStatus)reader.ReadContentAsInt();
            if (reader.MoveToAttribute("refreshStatusMsg")) 
                refreshStatusMsg = reader.ReadContentAsString();
        }

        /// <summary>
        /// Never lowers the document's high-water mark. For example, with HighestAllocatedId 10,
        /// ChangeId(12) raises it to 12, while ChangeId(5) leaves it at 10.
        /// </summary>
        protected void ChangeId(int newId)
        {
            Id = newId;
            // After id changes, also check if that affect document's highestId
            if (Id > ownerDoc.HighestAllocatedId)
            {
                ownerDoc.SetHighestAllocatedId(Id);
            }
        }

        /// <summary>
        /// Writes the scalar state as attributes that ReadXml reads back by the same names; the
        /// catalog and index map go unused here.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            // On a fingerprint-only pass, no entity attributes are written.
            if (fingerprintCatalog.IsFingerprintOnlyPass)
            {
                return;
            }

            writer.WriteStartAttribute("id");
            writer.WriteValue(Id);
            writer.WriteEndAttribute();
            writer.WriteAttributeString("name", Name);
            // Invariant-culture text, "True" or "False".
            writer.WriteAttributeString("isNew", IsNew.ToString(CultureInfo.InvariantCulture));
            writer.WriteStartAttribute("numberOfVariants");
            writer.WriteValue(NumberOfVariants);
            writer.WriteEndAttribute();
            writer.WriteStartAttribute("activeVariant");
            writer.WriteValue(ActiveVariantKey);
            writer.WriteEndAttribute();
            writer.WriteStartAttribute("refreshStatusCode");
            // Written as the enum's integer value, which ReadXml casts back.
            writer.WriteValue((int)RefreshStatusCode);
            writer.WriteEndAttribute();
            writer.WriteAttributeString("refreshStatusMsg", RefreshStatusMsg);
        }

        /// <summary>
        /// This and the following members up to AttributesNotDeleted forward straight to the
        /// dynamic object.
        /// </summary>
        public void DeleteAttribute(DynamicAttributeId attributeId)
        {
            dynamicObject.DeleteAttribute(attributeId);
        }
        public void DeleteAllAttributes()
        {
            dynamicObject.DeleteAllAttributes();
        }
        public void UndeleteAttribute(DynamicAttributeId attributeId)
        {
            dynamicObject.UndeleteAttribute(attributeId);
        }
        public bool UndeleteAllAttributes()
        {
            return dynamicObject.UndeleteAllAttributes();
        }
        public bool IsAttributeDeleted(DynamicAttributeId attributeId)
        {
            return dynamicObject.IsAttributeDeleted(attributeId);
        }
        public IEnumerable<DynamicAttributeId> DeletedAttributeIds
        {
            get { return dynamicObject.DeletedAttributeIds; }
        }

        public IEnumerable<IDynamicAttributeType> AttributesNotDeleted
        {
            get { return dynamicObject.AttributesNotDeleted; }
        }

        public abstract IDynamicObjectType ObjectType
        {
            get;
        }

        /// <summary>
        /// The default returns a new empty set on each call; derived types override it to report
        /// the ids they contain.
        /// </summary>
        public virtual HashSet<DynamicObjectId> GetObjectCollectionIds(DynamicObjectTypeId objectTypeId)
        {
            return new HashSet<DynamicObjectId>();
        }

        /// <summary>
        /// Set only by ReadOfflineAttributeValues, and never reset.
        /// </summary>
        public bool OfflineAttributesHaveBeenLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// Write out the attributes using the specified writer.
        /// </summary>
        /// <param name="writer">XML writer</param>
        /// <param name="idToIndexMap">one instance for the entire document</param>
        public void WriteOfflineAttributeValues(XmlWriter writer, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            // Writes nothing when there is no dynamic object or no type schema.
            if (dynamicObject == null || ObjectType == null)
                return;

            // Only schema attributes whose OfflineValueRequirement is not None are written.
            IDynamicAttributeType[] availableAttributes= (from a in ObjectType.Attributes where a.OfflineValueRequirement != OfflineValueRequirement.None select a).ToArray();

            // The element is skipped only when there are no such schema attributes and no imported
            // entries at all.
            if (availableAttributes.Length == 0)
            {
                if (importedAttributePairs == null || importedAttributePairs.Count == 0)
                    return;
            }

            writer.WriteStartElement("Attributes");
            // A "v" attribute makes ReadAttributeValuesIntoBuffer expect child elements named "V"
            // instead of "AttributeValue".
            writer.WriteAttributeString("v", "1");

            foreach (IDynamicAttributeType attribute in availableAttributes)
            {
                DynamicAttributeId id= attribute.Id;
                object value = GetAttributeValue(attribute.Id);
                // Every written schema attribute must be in the index map, since the indexer
                // throws when a key is missing.
                int index= idToIndexMap[id];
                // Passing -1 as the action id means no ActionId attribute is written for schema
                // values.
                WriteAttributeValue("Ix", index.ToString(CultureInfo.InvariantCulture), writer, attribute.DataType, value, false, -1);
            }

            if(importedAttributePairs != null)
            {
                foreach (KeyValuePair<DynamicAttributeId, AttributeInfo> item in importedAttributePairs)
                {
                    AttributeInfo info = item.Value;
                    object value = info.Value;
                    // Imported entries with null values are not written at all.
                    if (value == null)
                        continue;

                    DynamicAttributeId id = item.Key;
                    IDynamicAttributeType attribute = ObjectType.GetAttribute(id);

                    // A suppressed entry is written with its full compressed id and runtime type,
                    // because the reader cannot resolve it from the index table.
                    if (info.IsSuppressed)
                    {
                        // The attribute must be created in the receiving codebase because it was recorded in the fingerprint as dynamic.
                        WriteAttributeValue("Id", id.ToCompressedString(), writer, value.GetType(), value, true, info.ActionId);
                        continue;
                    }

                    int index;
                    // A non-suppressed imported entry is written by index only if the map has its
                    // id; otherwise it is left out of the output.
                    if (idToIndexMap.TryGetValue(id, out index))
                        WriteAttributeValue("Ix", index.ToString(CultureInfo.InvariantCulture), writer, attribute.DataType, value, false, info.ActionId);
                }
            }
            
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the dynamic object's original values in the same "V" format, under an element
        /// that is omitted when there are none.
        /// </summary>
        public void WriteOriginalAttributeValues(XmlWriter writer, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            IDynamicObjectType objectType = ObjectType;
            if (dynamicObject == null || objectType == null)
                return;

            // Any() enumerates the source once, and the foreach below enumerates it again.
            IEnumerable<KeyValuePair<DynamicAttributeId, object>> originalValues = GetOriginalAttributeValues();
            if (!originalValues.Any())
                return;

            writer.WriteStartElement("OriginalValues");
            writer.WriteAttributeString("v", "1");

            foreach (KeyValuePair<DynamicAttributeId, object> pair in originalValues)
            {
                DynamicAttributeId id = pair.Key;
                // Original values whose ids are absent from the schema are skipped rather than
                // written.
                IDynamicAttributeType attribute = objectType.GetAttribute(id);
                if (attribute == null)
                    continue; // up to the user's schema. Even though the dynamic object allows original values to be set for 
                              // ids that are not in the schema, they will not be saved and if read back in they will fail. There is a lot of old 
                              // code that sets original values in situations where they are not in the schema. Logging these maybe void a document
                              // if the code runs, but shouldn't throw.

                object value = pair.Value;
                // Ids that are in the schema must also be in the index map, or the indexer throws.
                int index = idToIndexMap[id];
                WriteAttributeValue("Ix", index.ToString(CultureInfo.InvariantCulture), writer, attribute.DataType, value, false, -1);
            }



            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes one "V" element. idAttributeName is "Ix" for index references or "Id" for full
        /// ids, and the value is the element's content.
        /// </summary>
        private void WriteAttributeValue(string idAttributeName, string attributeIdText, XmlWriter writer, Type dataType, object attributeValue, bool isSuppressed, int creatingActionId)
        {
            writer.WriteStartElement("V");
            writer.WriteAttributeString(idAttributeName, attributeIdText);
            if (isSuppressed)
            {
                // Only suppressed values carry their type, since index references get their type
                // from the reader's attribute table.
                writer.WriteAttributeString(@"Type", AttributeXmlHelpers.GetOptimizedTypeString(dataType));
            }
            if (AttributeXmlHelpers.IsNull(attributeValue))
            {
                // Writes "True", which the reader's bool.Parse accepts.
                writer.WriteAttributeString(@"IsNull", true.ToString());
            }
            if (isSuppressed)
            {
                writer.WriteAttributeString(@"IsSuppressed", true.ToString());
            }
            // Omitted when the action id is -1 or equals the entity's own actionId. For example,
            // with entity actionId 7, a value made by action 7 gets no attribute and is read back
            // as -1, which ProcessOfflineAttributeValues turns into 7, while a value from action 4
            // is written as ActionId="4".
            if (creatingActionId != -1 && creatingActionId != actionId)
            {
                writer.WriteAttributeString(@"ActionId", creatingActionId.ToString(CultureInfo.InvariantCulture));
            }

            // The helper writes the value's XML text as the element content; the element is closed
            // after it.
            AttributeXmlHelpers.ConvertValueToXmlAndWriteString(writer, dataType, attributeValue);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Add a new archived attribute that came from an import file (i.e. CATProduct attribute).
        /// </summary>
        /// <param name="attributeName">The name of the CATProduct attribute.</param>
        /// <param name="attributeValue">The value of the attribute.</param>
        public void AddImportedAttributeValue(string attributeName, object attributeValue)
        {
           // Records the value under the entity's current actionId.
           AddImportedAttributeValue(attributeName, attributeValue, actionId);
        }

        /// <summary>
        /// Add a new archived attribute that came from an import file (i.e. CATProduct attribute).
        /// </summary>
        /// <param name="attributeName">The name of the CATProduct attribute.</param>
        /// <param name="attributeValue">The value of the attribute.</param>
        
        public void AddImportedAttributeValue(string attributeName, object attributeValue, int creatingActionId)
        {
            // Rejects COM objects by the runtime type's full name, before anything is stored.
            if (attributeValue != null && attributeValue.GetType().FullName == "System.__ComObject")
            {
                throw new Exception("The value of the attribute named '" + attributeName + "' is a COM object. COM objects are not allowed as attribute values!");
            }
            // The name becomes part of the attribute id, so illegal XML characters are removed
            // first; a string value is stripped the same way below, and other values are stored as
            // given.
            attributeName = XmlHelpers.StripIllegalXmlChars(attributeName);

            string stringValue = attributeValue as string;

            // Every imported attribute gets the same base id plus its name, so adding the same
            // name again replaces the earlier entry.
            DynamicAttributeId attributeId = new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, attributeName, true);
            // Stored as unfinished and unsuppressed, so a later FinishAttributeImport will
            // register it with the product.
            AddOrUpdateImportedAttributeValue(attributeId, stringValue != null ? XmlHelpers.StripIllegalXmlChars(stringValue) : attributeValue, false, creatingActionId, false);
        }

        /// <summary>
        /// Individual attributes from a CATProduct can be cleared when the product is not needed.
        /// </summary>
        public void ClearImportedAttributes()
        {
            // Drops the whole dictionary; later adds recreate it lazily.
            importedAttributePairs = null;
        }

        /// <summary>
        /// Returns false when there is no dictionary or no entry with that id.
        /// </summary>
        public bool RemoveImportedAttribute(DynamicAttributeId attributeId)
        {
            if (importedAttributePairs == null)
                return false;

            return importedAttributePairs.Remove(attributeId);
        }

        public void RemoveImportedAttributesWithActionId(int searchActionId)
        {
            if (importedAttributePairs != null)
            {
                // Matching keys are copied to an array first, because removing entries while
                // enumerating the dictionary would throw.
                foreach (DynamicAttributeId id in (from p in importedAttributePairs where p.Value.ActionId == searchActionId select p.Key).ToArray())
                {
                    RemoveImportedAttribute(id);
                }
            }
        }

        /// <summary>
        /// Creates the dictionary on first use and always replaces any existing entry with a new
        /// AttributeInfo.
        /// </summary>
        private void AddOrUpdateImportedAttributeValue(DynamicAttributeId attributeId, object attributeValue, bool importFinished, int creatingActionId, bool isSuppressed)
        {
            if (importedAttributePairs == null)
                importedAttributePairs = new Dictionary<DynamicAttributeId, AttributeInfo>(200);

            // The replacement does not inherit any earlier entry's action id or flags.
            AttributeInfo info = new AttributeInfo(attributeValue, creatingActionId) { ImportFinished = importFinished, IsSuppressed = isSuppressed };
            importedAttributePairs[attributeId] = info;
        }

        /// <summary>
        /// Sets the value of an attribute which is already imported. If the value is null, the attribute is removed.
        /// </summary>
        public void SetImportedAttributeValue(DynamicAttributeId attributeId, object attributeValue, int setterActionId)
        {
            // Creates the dictionary even when the call only removes.
            if (importedAttributePairs == null)
                importedAttributePairs = new Dictionary<DynamicAttributeId, AttributeInfo>(200);

            // A null value deletes the entry; an id with no entry is ignored.
            if (attributeValue == null)
            {
                importedAttributePairs.Remove(attributeId);
                return;
            }

            AttributeInfo info;
            importedAttributePairs.TryGetValue(attributeId, out info);
            if (info != null)
            {
                // Updates in place, keeping the entry's ActionId, ImportFinished and IsSuppressed;
                // setterActionId is not used on this path.
                info.Value = attributeValue;
            }
            else 
            {
                // New entries are marked finished, so FinishAttributeImport skips them unless
                // forced.
                importedAttributePairs.Add(attributeId, new AttributeInfo(attributeValue, setterActionId) { ImportFinished = true });
            }
        }
      
        public IEnumerable<DynamicAttributeId> GetImportedAttributeIds()
        {
            if (importedAttributePairs == null)
                return new DynamicAttributeId[0];

            // Returns the live key collection, so the dictionary must not be changed while a
            // caller enumerates it.
            return importedAttributePairs.Keys;
        }

        public IEnumerable<DynamicAttributeId> GetImportedAttributeIdsWithActionId(int searchActionId)
        {
            if (importedAttributePairs == null)
                return new DynamicAttributeId[0];

            // Unlike GetImportedAttributeIds, this returns a snapshot array.
            return (from p in importedAttributePairs where p.Value.ActionId == searchActionId select p.Key).ToArray();
        }

        public object GetImportedAttributeValue(DynamicAttributeId attributeId)
        {
            if (importedAttributePairs == null)
                return null;

            AttributeInfo info;
            importedAttributePairs.TryGetValue(attributeId, out info);
            // A suppressed entry is reported as null, the same as a missing one.
            if (info != null && !info.IsSuppressed)
            {
                return info.Value;
            }

            return null;
        }

        /// <summary>
        /// Strips markup-like runs from each line: the text from a '&lt;' to the next '&gt;',
        /// keeping the innermost '&lt;' before that '&gt;'. For example "x&lt;b&gt;y" becomes "xy",
        /// while "a&lt;b&lt;c&gt;d" becomes "a&lt;bd", because only "&lt;c&gt;" is removed and the
        /// remaining '&lt;' has no '&gt;' after it.
        /// </summary>
        public string RemoveTypesettingCharactersFromString(string StringToClean)
        {
            // Null and empty input both yield an empty string.
            if (String.IsNullOrEmpty(StringToClean))
            {
                return "";
            }

            bool FoundTypesettingCharacters = false;

            var TypeSettingCharsRemoved = StringToClean;

            // Tags are only matched within one line; a '<' and '>' on different lines are both
            // kept.
            var lines = TypeSettingCharsRemoved.Split('\n');

            for (var line = 0; line < lines.Length; line++)
            {
                var FoundTypesettingCharactersInThisLine = false;

                var TypeSettingCharsRemovedLine = lines[line];

                var iStart = TypeSettingCharsRemovedLine.IndexOf('<');
                // -1 when there is no '<' or no '>' after it, which ends the loop below.
                var iEnd = iStart >= 0 ? TypeSettingCharsRemovedLine.IndexOf('>', iStart + 1) : -1;
                while (iEnd - iStart > 0)
                {
                    // Length of the span including both brackets, so at least 2 here.
                    var iLen = 1 + iEnd - iStart;
                    var newLeft = TypeSettingCharsRemovedLine.Substring(iStart, iLen).IndexOf('<', 1);
                    // While another '<' sits inside the span, move the start to it, narrowing to
                    // the innermost tag before this '>'.
                    while (newLeft > 0)
                    {
                        iStart = TypeSettingCharsRemovedLine.IndexOf('<', iStart + 1);
                        iLen = 1 + iEnd - iStart;
                        newLeft = TypeSettingCharsRemovedLine.Substring(iStart, iLen).IndexOf('<', 1);
                    }
                    if (iLen > 0)
                    {
                        FoundTypesettingCharactersInThisLine = true;
                        FoundTypesettingCharacters = true;
                        // Removes the span; the search then restarts from the beginning of the
                        // shortened line.
                        TypeSettingCharsRemovedLine = TypeSettingCharsRemovedLine.Remove(iStart, iLen);
                    }
                    iStart = TypeSettingCharsRemovedLine.IndexOf('<');
                    iEnd = iStart >= 0 ? TypeSettingCharsRemovedLine.IndexOf('>', iStart + 1) : -1;
                }

                if (FoundTypesettingCharactersInThisLine)
                {
                    lines[line] = TypeSettingCharsRemovedLine;
                }
            }

            // Rejoins with '\n' only when something was removed; otherwise the original string is
            // returned unchanged.
            if (FoundTypesettingCharacters)
            {

                // Built by repeated concatenation, with no separator after the last line.
                string NewText = "";
                for (int i = 0; i < lines.Length; i++)
                {
                    string s = lines[i];

                    NewText += s;
                    if (i < lines.Length - 1)
                    {
                        NewText += "\n";
                    }
                }
                return NewText;
            }

            return StringToClean;
        }

        /// <summary>
        /// Turns imported table cells into one DataTable attribute, then removes every imported
        /// entry except "DataTable" keys and "Name" keys whose value lacks "ANARKID-". The
        /// dictionary must already exist here.
        /// </summary>
        public void ClearUndesiredImportedAttributes(bool cleanControlCharactersFromAttributes)
        {
            List<DynamicAttributeId> IDs_to_remove = new List<DynamicAttributeId>();
            AttributeInfo keyAV;

            int iRows=0;
            int iCols=0;

            // rowCount is read only when columnCount is present; a table is built only when both
            // are positive.
            if( importedAttributePairs.TryGetValue(DynamicAttributeId.CreateImportedId("columnCount"), out keyAV) && keyAV!=null)
            {
                iCols=int.Parse(keyAV.Value.ToString());
                if (importedAttributePairs.TryGetValue(DynamicAttributeId.CreateImportedId("rowCount"), out keyAV) && keyAV!=null)
                {
                    iRows=int.Parse(keyAV.Value.ToString());
                }
            }

            if (iRows > 0 && iCols > 0 && Name!=null)
            {
                string NewDataTableName=Name;
                // The imported Name is added to the table name in single quotes unless it contains
                // "ANARKID-".
                if( importedAttributePairs.TryGetValue(DynamicAttributeId.CreateImportedId("Name"), out keyAV) && keyAV!=null
                        && !keyAV.Value.ToString().Contains("ANARKID-"))
                {
                    NewDataTableName+= "'" + keyAV.Value.ToString() + "'";
                }

                DataTable CATDataTable = new DataTable(NewDataTableName);
                List<string> CATDataColNames = new List<string>();
                // Columns are named "Column 1" to "Column n" and typed as string.
                for (int c = 0; c < iCols; c++)
                {
                    string dataColName = "Column " + (c + 1).ToString();
                    CATDataColNames.Add(dataColName);
                    CATDataTable.Columns.Add(new DataColumn(dataColName, typeof(string)));
                }

                for (int r = 0; r < iRows; r++)
                {
                    System.Data.DataRow dr = CATDataTable.NewRow();
                    for (int c = 0; c < iCols; c++)
                    {
                        // Cells are looked up by row and column index. For example, 2 rows and 3
                        // columns means six lookups, from Row[0].Cell[0] to Row[1].Cell[2], and a
                        // missing cell leaves that field unset.
                        if (importedAttributePairs.TryGetValue(DynamicAttributeId.CreateImportedId("Row[" + r.ToString() + "].Cell[" + c.ToString() + "].CellValue[0].value"), out keyAV))
                        {
                            string CleanValue = keyAV.Value.ToString();

                            if (cleanControlCharactersFromAttributes)
                            {
                                // Markup-like runs are removed only when the caller asks for it.
                                CleanValue = RemoveTypesettingCharactersFromString(CleanValue);
                            }

                             dr[CATDataColNames[c]] = CleanValue;
                        }
                    }

                    CATDataTable.Rows.Add(dr);
                }

                // Stored under the imported "DataTable" name with the current actionId, so the
                // filter below keeps it.
                AddImportedAttributeValue("DataTable", CATDataTable);
            }

            // Keys are matched on their text form. Ids to drop are collected first and removed in
            // a second loop, because removing during enumeration would throw.
            foreach (KeyValuePair<DynamicAttributeId, AttributeInfo> u in this.importedAttributePairs)
            {
                // A "Name" key is dropped only when its value contains "ANARKID-".
                if (u.Key.ToString().Contains("Name"))
                {
                    keyAV = u.Value;
                    if (keyAV.Value.ToString().Contains("ANARKID-"))
                    {
                        IDs_to_remove.Add(u.Key);
                    }
                }
                else if(u.Key.ToString().Contains("DataTable"))
                {
                    // "DataTable" entries are kept.
                    continue;
                }
                else
                {
                    // Every other key is dropped, including the count and cell entries used to
                    // build the table.
                    IDs_to_remove.Add(u.Key);
                }
            }

            foreach(DynamicAttributeId v in IDs_to_remove)
            {
                this.importedAttributePairs.Remove(v);
            }
        }

        /// <summary>
        /// Registers pending imported values with the owning document's product, marks names in
        /// suppressedAttributes as suppressed, and re-keys entries when the product returns a
        /// different id.
        /// </summary>
        public void FinishAttributeImport(int creatingActionId, IList<string> suppressedAttributes, bool force)
        {
            if (importedAttributePairs == null)
                return;

            // Requires the entity to have a document, since the product comes from it.
            ICadProduct product = ownerDoc.GetProduct();

            // Iterate over a copy because the original dictionary may be changed inside the loop.
            Dictionary<DynamicAttributeId, AttributeInfo> importedAttributePairsCopy = new Dictionary<DynamicAttributeId, AttributeInfo>(importedAttributePairs);

            // The copy shares the AttributeInfo objects with the live dictionary, so flag changes
            // made through it also apply there.
            foreach (KeyValuePair<DynamicAttributeId, AttributeInfo> item in importedAttributePairsCopy)
            {
                AttributeInfo info = item.Value;
                // Entries that have already finished are skipped unless force is set.
                if (info.ImportFinished && !force)
                    continue;

                if (info.Value != null)
                {
                    DynamicAttributeId archivedId = item.Key;
                    // Suppression is decided by the attribute's name, matched exactly against the
                    // list.
                    bool isSuppressed = suppressedAttributes.Contains(archivedId.Name);

                    info.IsSuppressed = isSuppressed;
                    if (!isSuppressed)
                    {
                        // The product also receives the full set of imported ids in use.
                        DynamicAttributeId newId = product.AddImportedAttributeValue(this, archivedId, info.Value.GetType(), creatingActionId, importedAttributePairsCopy.Keys);
                        // It may turn out that a brand new attribute Id has been regenerated.
                        if (archivedId != newId)
                        {
                            // The same AttributeInfo is moved to the new key, keeping its value
                            // and flags.
                            importedAttributePairs.Remove(archivedId);
                            importedAttributePairs.Add(newId, info);
                        }
                    }
                }

                // Entries with null values are also marked finished without being registered.
                info.ImportFinished = true;
            }
        }

        /// <summary>
        /// The number of attributes from CATProducts and a few other import formats that are stored in the dynamic attributes schema.
        /// </summary>
        public int ImportedAttributeCount
        {
            // Zero while the dictionary has not been created.
            get
            {
                if (importedAttributePairs == null)
                    return 0;

                return importedAttributePairs.Count;
            }
        }

        /// <summary>
        /// Defaults to true; ReadXml changes it only when the file has an isNew attribute.
        /// </summary>
        public bool IsNew { get; set; } = true;

        /// <summary>
        /// Used for classes that need to read data from a given document element. Currently only used in CadPart.
        /// </summary>
        protected void ReadOptionalAttributeSections(XmlReader reader, AttributeIdAndType[] attributeIds, string containingElementName)
        {
            //The reader will be in an attribute, we need it on the element to prevent the do... loop from exiting at the first attribute
            if (reader.NodeType == XmlNodeType.Attribute)
                reader.MoveToElement();

            // Scans forward node by node until the end of the containing element, handing each
            // "Attributes" or "OriginalValues" child to its reader.
            do
            {
                string selfContainedEndElement = reader.Name;
                // Stops at the containing element's end tag, or right away if that element is
                // empty.
                if (selfContainedEndElement == containingElementName && (reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement))
                    break;

                // In a do-while, continue still runs reader.Read() in the condition, so
                // non-element nodes are just stepped over.
                if (reader.NodeType != XmlNodeType.Element)
                    continue;

                // Any other element name is ignored.
                switch (selfContainedEndElement)
                {
                    case "Attributes":
                        ReadOfflineAttributeValues(reader, attributeIds);
                        break;

                    case "OriginalValues":
                        ReadOriginalAttributeValues(reader, attributeIds);
                        break;
                }
            } while (reader.Read());
        }

        public void ReadOfflineAttributeValues(XmlReader reader, AttributeIdAndType[] attributeIds)
        {
            // Set before reading, so it is true even if the read then fails.
            OfflineAttributesHaveBeenLoaded = true;
            IList<OfflineAttributeValue> buffer = ReadAttributeValuesIntoBuffer(reader, attributeIds);
            ProcessOfflineAttributeValues(buffer);
        }

        public void ProcessOfflineAttributeValues(IEnumerable<OfflineAttributeValue> buffer)
        {
            foreach (OfflineAttributeValue value in buffer)
            {
                // Only imported attributes carry the imported base id; every other id is treated
                // as a schema attribute.
                if (value.AttributeId.Id == DynamicAttributeId.ImportedAttributeIdBase)
                {
                    // The offline section specified the full id. This indicates that the attribute is not in the fingerprint.
                    AddOrUpdateImportedAttributeValue(value.AttributeId, value.AttributeValue, true, value.ActionId != -1 ? value.ActionId : actionId, value.Suppressed);
                    // Add the attribute to the count of imported attributes, unless this could have already been done
                    //  when the attribute was read in from the CGE/CGX offline section.
                    if (!value.Suppressed)
                    {
                        // Suppressed values are kept locally but not registered, mirroring
                        // FinishAttributeImport. The action id given to the product comes from
                        // GetActionIdForImportedAttribute, not from the value.
                        ownerDoc.GetProduct().AddImportedAttributeValue(this, value.AttributeId, value.AttributeValue.GetType(), GetActionIdForImportedAttribute(value), null);
                    }
                }
                else
                {
                    // Schema values are handed to the product instead of being set on the dynamic
                    // object here.
                    ownerDoc.GetProduct().SetOfflineAttributeValue(this, value.AttributeId, value.AttributeValue);
                }
            }
        }

        /// <summary>
        /// The default ignores the value and returns the entity's ActionId.
        /// </summary>
        public virtual int GetActionIdForImportedAttribute(OfflineAttributeValue value)
        {
            return ActionId;
        }

        public void ReadOriginalAttributeValues(XmlReader reader, AttributeIdAndType[] attributeIds)
        {
            foreach (OfflineAttributeValue value in ReadAttributeValuesIntoBuffer(reader, attributeIds))
            {
                // Values read here become original values, not current values.
                dynamicObject.SetOriginalValue(value.AttributeId, value.AttributeValue);
            }
        }
        

        /// <summary>
        /// Parses the "V" elements that WriteAttributeValue produces into a read-only list without
        /// applying them; an empty or childless element yields an empty list.
        /// </summary>
        public static IList<OfflineAttributeValue> ReadAttributeValuesIntoBuffer(XmlReader reader, AttributeIdAndType[] attributeIds)
        {
            List<OfflineAttributeValue> buffer = new List<OfflineAttributeValue>();
            if (reader.IsEmptyElement)
                return buffer.AsReadOnly();

            // Attribute value data structure migrated between 68a119 and 68a120
            string elementName = reader.GetAttribute("v") == null ? "AttributeValue" : "V";
            // Returns an empty list when the element has no child with the expected name.
            if (!reader.ReadToDescendant(elementName))
                return buffer.AsReadOnly();

            do
            {
                DynamicAttributeId attributeId;
                bool suppressed;
                Type type;
                string attributeIdText = reader.GetAttribute("Id");
                // An "Id" attribute marks a full-id entry, whose type comes from the "Type"
                // attribute; otherwise "Ix" indexes into attributeIds, which must cover that
                // index.
                if (attributeIdText != null)
                {
                    attributeId = new DynamicAttributeId(attributeIdText);
                    type = AttributeXmlHelpers.GetTypeFromOptimizedString(reader.GetAttribute("Type"));
                    // Only the presence of the attribute counts, not its text.
                    suppressed = reader.GetAttribute("IsSuppressed") != null;
                }
                else
                {
                    // Index Id
                    int index = int.Parse(reader.GetAttribute("Ix"), CultureInfo.InvariantCulture);
                    attributeId = attributeIds[index].Id;
                    type = attributeIds[index].DataType;
                    suppressed = false;
                }
                // -1 when the attribute is absent, which means the value belongs to the entity's
                // own action.
                string actionIdText = reader.GetAttribute("ActionId");
                int actionId = -1;
                if (actionIdText != null)
                    actionId = int.Parse(actionIdText, CultureInfo.InvariantCulture);
                string isNullText = reader.GetAttribute("IsNull");
                // bool.Parse accepts the "True" that the writer emits; an absent attribute means
                // not null.
                bool isNull = (isNullText != null) && bool.Parse(isNullText);

                // The helper consumes the element's content as the given type.
                object value = AttributeXmlHelpers.ConvertValueFromXml(reader, type, isNull);
                buffer.Add(new OfflineAttributeValue(attributeId, value, suppressed, actionId));
            } while (reader.ReadToNextSibling(elementName));

            return buffer.AsReadOnly();
        }

        /// <summary>
        /// Combines the schema type id with this entity's integer Id.
        /// </summary>
        public virtual DynamicObjectId UniqueId => new DynamicObjectId(ObjectType.Id, Id);

        #region Dynamic entity forwarding members

        /// <summary>
        /// Plain storage, unvalidated; WriteXml and ReadXml carry it as an integer code.
        /// </summary>
        public RefreshStatus RefreshStatusCode { get => refreshStatusCode; set => refreshStatusCode = value; }

        public string RefreshStatusMsg { get => refreshStatusMsg; set => refreshStatusMsg = value; }

        /// <summary>
        /// These members pass straight through to the dynamic object built for ObjectType.
        /// </summary>
        public object GetAttributeValue(DynamicAttributeId attributeId)
        {
            return dynamicObject.GetAttributeValue(attributeId);
        }

        public string GetAttributeValueAsText(DynamicAttributeId attributeId)
        {
            return dynamicObject.GetAttributeValueAsText(attributeId);
        }

        public object GetOriginalAttributeValue(DynamicAttributeId attributeId)
        {
            return dynamicObject.GetOriginalAttributeValue(attributeId);
        }

        public bool HasValueBeenSet(DynamicAttributeId attributeId)
        {
            return dynamicObject.HasValueBeenSet(attributeId);
        }

        public bool HasValueBeenSetByAction(DynamicAttributeId attributeId, HashSet<int> actionIds)
        {
            return dynamicObject.HasValueBeenSetByAction(attributeId, actionIds);
        }

        /// <summary>
        /// Gets the original attribute value as text.
        /// </summary>
        /// <param name="attributeId">The attribute id.</param>
        public string GetOriginalAttributeValueAsText(DynamicAttributeId attributeId)
        {
            return dynamicObject.GetOriginalAttributeValueAsText(attributeId);
        }

        /// <summary>
        /// Copies the original value of attributes with ids in idsToPreserve to current value.
        /// </summary>
        public void PreserveAttributeValues(DynamicAttributeId[] idsToPreserve)
        {
            dynamicObject.PreserveAttributeValues(idsToPreserve);
        }

        public void SetOriginalValue(DynamicAttributeId attributeId, object value)
        {
            dynamicObject.SetOriginalValue(attributeId, value);
        }

        private IEnumerable<KeyValuePair<DynamicAttributeId, object>> GetOriginalAttributeValues()
        {
            return dynamicObject.GetOriginalAttributeValues();
        }

        /// <summary>
        /// Sets the attribute value.
        /// </summary>
        public void SetAttributeValue(DynamicAttributeId attributeId, object value, int setterActionId)
        {
            dynamicObject.SetAttributeValue(attributeId, value, setterActionId);
        }

        /// <summary>
        /// Revert an attribute value back to the original value
        /// </summary>
        public void RevertAttributeValue(DynamicAttributeId attributeId)
        {
            dynamicObject.RevertAttributeValue(attributeId);
        }

        public bool HasAttribute(DynamicAttributeId attributeId)
        {
            return dynamicObject.HasAttribute(attributeId);
        }

        /// <summary>
        /// Validates the specified value.
        /// </summary>
        public DynamicValidationResult ValidateValue(DynamicAttributeId attributeId, object value)
        {
            return dynamicObject.ValidateValue(attributeId, value);
        }
        #endregion
    }
}
