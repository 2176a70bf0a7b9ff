/*
 * Base type for document entities that carry an id, a name, a variant count, a refresh status and
 * two separate attribute stores. One store is a DynamicObject built for the entity's ObjectType.
 * The other is a dictionary of imported values keyed by DynamicAttributeId, where each entry
 * records its creating action id, whether its import has finished and whether it is suppressed.
 * Ids come from the owning document, which is kept aware of the highest id in use. Imported values
 * are added first, then FinishAttributeImport registers them with the document's product. The XML
 * writers emit "V" records that ReadOptionalAttributeSections and ReadAttributeValuesIntoBuffer
 * read back, and reading Fingerprint locks Name until BranchFromOriginal resets it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
	/// <summary>
	/// ownerDoc and dynamicObject are NonSerialized, so binary deserialization leaves ownerDoc null
	/// until it is set again, and OnDeserialization rebuilds an empty dynamicObject;
	/// importedAttributeValues is serialized with the entity.
	/// </summary>
	[Serializable]
	public abstract class CadDocEntity : ICadEntity, ICadVariant, IFingerprintable, IDynamicObject, IDeserializationCallback
	{
		public abstract EntityType TypeOfEntity { get; }
		protected abstract ICoreFingerprint CreateFingerprint();
		public abstract IDynamicObjectType ObjectType { get; }

		/// <summary>
		/// Set only by ReadOfflineAttributeValues, before the section is parsed, so it is true even
		/// when that section held no values; nothing resets it.
		/// </summary>
		public bool OfflineAttributesHaveBeenLoaded { get; private set; }

		/// <summary>
		/// One imported value. ActionId is fixed at construction, while Value, ImportFinished and
		/// IsSuppressed change later; SetImportedAttributeValue swaps Value in place and keeps the
		/// original ActionId.
		/// </summary>
		[Serializable]
		protected class AttributeInfo
		{
			public AttributeInfo(object value, int actionId)
			{
				Value = value;
				ActionId = actionId;
			}

			/// <summary>
			/// False for entries added by AddImportedAttributeValue; those are the entries the next
			/// FinishAttributeImport processes unless it is forced.
			/// </summary>
			public bool ImportFinished { get; set; }
			public int ActionId { get; private set; }
			public object Value { get; set; }
			/// <summary>
			/// A suppressed entry reads as null through GetImportedAttributeValue and is written by
			/// its own id and runtime type rather than by index.
			/// </summary>
			public bool IsSuppressed { get; set; }
		}

		/// <summary>
		/// -1 means no action. WriteAttributeValue leaves out the ActionId attribute when an
		/// entry's id is -1 or equals this field, and the reader substitutes this field when the
		/// attribute is absent.
		/// </summary>
		protected int actionId = -1;
		private int id;
		private string name = "";
		private int numberOfVariants = 1;
		private bool isNew = true;
		private RefreshStatus refreshStatusCode = RefreshStatus.NotRefreshed;
		private string refreshStatusMsg = "";
		[NonSerialized]
		private ICadDocument ownerDoc;
		private const string RootAssemblyName = "root"; //Don't change this value.  It needs to stay lower case for backwards compatibility
		[NonSerialized]
		protected DynamicObject dynamicObject;
		/// <summary>
		/// Null until the first imported value arrives; every reader of it treats null the same as
		/// an empty dictionary.
		/// </summary>
		protected Dictionary<DynamicAttributeId, AttributeInfo> importedAttributeValues;

		/// <summary>
		/// An explicit id goes through ChangeId, which reads ownerDoc, so passing an id requires a
		/// non-null ownerDoc. With neither an id nor an owner, id stays 0.
		/// </summary>
		protected CadDocEntity(ICadDocument ownerDoc, int? id = null)
		{
			this.ownerDoc = ownerDoc; //  do not use the OwnerCadDoc property because it has side-effects

			if (id != null)
			{
				ChangeId(id.Value);
			}
			else if (ownerDoc != null)
			{
				// Allow document to handle id allocation and synchronization
				// to properly deal with existence of component and product level attributes simultaneously (DCOM-6870)
				this.id = ownerDoc.AllocateNewId();
			}

			// ObjectType is abstract and is read here before any derived constructor body runs, so
			// overrides must not rely on state that those bodies set.
			InitializeDynamicObject();
		} //CadDocEntity


		/// <summary>
		/// A null ownerDoc throws unless allowNullOwnerDoc is true, in which case id stays 0. A
		/// null name keeps the empty default, and a non-null name is sanitized the same way the
		/// Name setter does it.
		/// </summary>
		protected CadDocEntity(ICadDocument ownerDoc, string name, bool allowNullOwnerDoc)
		{
			if (!allowNullOwnerDoc && ownerDoc == null)
			{
				throw new ArgumentNullException("ownerDoc", "CadDocEntity ownerDoc should not be null.");
			}

			if (name != null)
			{
				this.name = SanitizeName(name);
			}

			if (ownerDoc != null)
			{
				// Allow document to handle id allocation and synchronization
				// to properly deal with existence of component and product level attributes simultaneously (DCOM-6870)
				id = ownerDoc.AllocateNewId();
			}

			this.ownerDoc = ownerDoc; //  do not use the OwnerCadDoc property because it has side-effects

			InitializeDynamicObject();
		} //CadDocEntity

		/// <summary>
		/// Requires ownerDoc to be set; the old id is simply overwritten.
		/// </summary>
		protected void MakeNewId()
		{
			//  this assumes that this object is part of an owner doc and thus will get a new id
			id = ownerDoc.AllocateNewId();
		} //MakeNewId

		public int NumberOfVariants
		{
			get { return numberOfVariants; }
			set { numberOfVariants = value; }
		}

		/// <summary>
		/// Only negative keys are rejected; the value is not compared with NumberOfVariants.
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
		} //ActiveVariantKey

		/// <summary>
		/// Selects the last variant, e.g. 3 variants gives key 2. With zero variants it gives 0.
		/// </summary>
		public void ResetActiveVariantKey()
		{
			activeVariantKey = Math.Max(0, numberOfVariants - 1);
		} //ResetActiveVariantKey

		public virtual int ActionId
		{
			get { return actionId; }
			set
			{
				actionId = value;
			}
		} //ActionId

		private int activeVariantKey = 0;

		/// <summary>
		/// The setter runs the OnSetOwnerDoc hook; constructors and SetOwnerCadDocNoUpdate assign
		/// the field directly so the hook is skipped.
		/// </summary>
		public ICadDocument OwnerCadDoc
		{
			get { return ownerDoc; }
			set
			{
				ownerDoc = value;
				OnSetOwnerDoc();
			}
		} //OwnerCadDoc

		public void SetOwnerCadDocNoUpdate(ICadDocument cadDoc)
		{
			ownerDoc = cadDoc;
		} //SetOwnerCadDocNoUpdate

		protected virtual void OnSetOwnerDoc()
		{
		} //OnSetOwnerDoc




		/// <summary>
		/// Needed because dynamicObject is not serialized; any values the previous instance held
		/// are not restored here.
		/// </summary>
		public virtual void OnDeserialization(object sender)
		{
			InitializeDynamicObject();
		} //OnDeserialization

		private void InitializeDynamicObject()
		{
			// Replaces any existing DynamicObject, so every call (construction, deserialization,
			// BranchFromOriginal) starts from a fresh attribute store.
			dynamicObject = new DynamicObject(ObjectType, this);
		}


		/// <summary>
		/// Writes the lowercase placeholder directly, bypassing SanitizeName, the fingerprint check
		/// and observer notification; assigning "root" through Name would store "Root" instead.
		/// </summary>
		public void ForceSetNameToBeRoot()
		{
			name = RootAssemblyName;
		} //ForceSetNameToBeRoot


		public int Id
		{
			get { return id; }
		}

		public string Name
		{
			get { return name; }
			set
			{
				//Note that None is defined in the DB as an empty string, so it is valid and is properly reflected as such traveling through the service
				var valueToUse = SanitizeName(value);
				// The field is changed only when no fingerprint has been handed out, because a
				// fingerprint keeps resolving to this entity by name.
				ValidateFingerprintModification();
				name = valueToUse;
				NotifyObservers(null, DocUpdateType.AttributeApply);
			}
		}

		/// <summary>
		/// The root check is exact and case-sensitive, so "ROOT" or "root " pass through unchanged
		/// apart from quote replacement.
		/// </summary>
		private static string SanitizeName(string value)
		{
			if (RootAssemblyName == value)
			{
				//On startup, the component name is set to "root" (see ForceSetNameToBeRoot), for which we need to record the string "root" in the caching BO.  However, when setting it ourselves, we don't want to use "root", so we convert it to sentence case to indicate that this is a proper name, not just the default placeholder of root.
				value = "Root";
			}
			return value.Replace( '"', '\'' ); // Need to strip double-quotes so we don't break substitution using our best-practice examples FieldName = "Attribute Name", which we generate for BKS
		}

		/// <summary>
		/// Copies the imported values into a new dictionary so edits on this entity don't reach the
		/// original's entries. Every copy is stamped with this entity's current actionId, and
		/// IsSuppressed is carried over.
		/// </summary>
		protected void BranchFromOriginal()
		{
			// Only the AttributeInfo wrappers are new; a Value that is a reference type is still
			// the same object in both entities.
			if (importedAttributeValues != null)
			{
				var prevVals = importedAttributeValues;
				importedAttributeValues = new Dictionary<DynamicAttributeId, AttributeInfo>(prevVals.Count);
				foreach (KeyValuePair<DynamicAttributeId, AttributeInfo> attributeValuePair in prevVals)
				{
					var prevValseInfo = attributeValuePair.Value;
					importedAttributeValues.Add(attributeValuePair.Key,
						new AttributeInfo(prevValseInfo.Value, actionId)
						{
							ImportFinished = prevValseInfo.ImportFinished,
							IsSuppressed = prevValseInfo.IsSuppressed,
						});
				}
			}
			// Clearing both cached fingerprints and the accessed flag lets the branched entity be
			// renamed and later produce fingerprints of its own.
			caxFingerprint = null;
			cgxFingerprint = null;
			fingerprintHasBeenAccessed = false;
			InitializeDynamicObject();
		} //BranchFromOriginal

		protected void ValidateFingerprintModification()
		{
			if (fingerprintHasBeenAccessed)
			{
				throw new InvalidOperationException("The name cannot be changed after a fingerprint has been created because the id reference in the fingerprint will still resolve to this entity.");
			}
		}

		/// <summary>
		/// Does nothing when there is no owner; otherwise the document receives this entity, the
		/// given owner id and this entity's Id.
		/// </summary>
		public void NotifyObservers(int? ownerId, DocUpdateType docUpdateType)
		{
			if (ownerDoc != null)
			{
				ownerDoc.DocModifyNotification(this, new DocUpdateArgs(ownerId, Id, docUpdateType));
			}
		}

		public int PrimaryId
		{
			get { return Id; }
		} //PrimaryId



		/// <summary>
		/// Separate caches for Fingerprint and CgxFingerprint; each is created on first read and
		/// then reused.
		/// </summary>
		private ICoreFingerprint caxFingerprint;
		private ICoreFingerprint cgxFingerprint;
		/// <summary>
		/// Set only by Fingerprint, so reading CgxFingerprint alone never blocks renaming.
		/// </summary>
		private bool fingerprintHasBeenAccessed;
		public virtual ICoreFingerprint Fingerprint
		{
			get
			{
				if (caxFingerprint == null)
				{
					caxFingerprint = CreateFingerprint();
				}
				// Set on every read, including reads served from the cache.
				fingerprintHasBeenAccessed = true;
				return caxFingerprint;
			}
		}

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
		/// By default produces a second, separately created fingerprint from CreateFingerprint
		/// rather than sharing caxFingerprint.
		/// </summary>
		protected virtual ICoreFingerprint CreateCgxFingerprint()
		{
			return CreateFingerprint();
		}

		/// <summary>
		/// Id goes through ChangeId, so the owner's highest allocated id is raised as needed. Name
		/// is stored raw with no sanitizing, fingerprint check or notification. isNew,
		/// refreshStatusCode and refreshStatusMsg are optional and keep their current values when
		/// absent. The reader is left on an attribute, which ReadOptionalAttributeSections later
		/// moves back from.
		/// </summary>
		public virtual void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
		{
			reader.MoveToAttribute("id");
			ChangeId(reader.ReadContentAsInt());

			reader.MoveToAttribute("name");
			name = reader.ReadContentAsString();

			var isNewStr = reader.GetAttribute("isNew");
			if (isNewStr != null)
				IsNew = bool.Parse(isNewStr);

			reader.MoveToAttribute("numberOfVariants");
			NumberOfVariants = reader.ReadContentAsInt();

			reader.MoveToAttribute("activeVariant");
			// Goes through the property, so a negative stored value throws
			// ArgumentOutOfRangeException.
			ActiveVariantKey = reader.ReadContentAsInt();

			if (reader.MoveToAttribute("refreshStatusCode"))
			{
				refreshStatusCode = (RefreshStatus)reader.ReadContentAsInt();
			}
			if (reader.MoveToAttribute("refreshStatusMsg"))
			{
				refreshStatusMsg = reader.ReadContentAsString();
			}
		} //ReadXml

		/// <summary>
		/// Keeps the document's HighestAllocatedId at least as large as any id set here: with 10
		/// recorded, newId 15 raises it to 15, while newId 7 leaves 10. ownerDoc must not be null.
		/// </summary>
		protected void ChangeId(int newId)
		{
			id = newId;

			if (id > ownerDoc.HighestAllocatedId)
			{
				ownerDoc.SetHighestAllocatedId(id);
			}
		}

		/// <summary>
		/// Writes the same attribute names ReadXml reads back. isNew is written with the invariant
		/// culture as "True" or "False", which bool.Parse accepts, and the refresh status is
		/// written as its integer value.
		/// </summary>
		public virtual void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
		{
			if (fingerprintCatalog.IsFingerprintOnlyPass)
			{
				//  don't write anything.  On the fingerprintOnlyPass, only the fingerprint
				//  is updated at the start of the serialization
				return;
			}

			writer.WriteStartAttribute("id");
			writer.WriteValue(Id);
			writer.WriteEndAttribute();

			writer.WriteAttributeString("name", Name);
			writer.WriteAttributeString("isNew", IsNew.ToString(System.Globalization.CultureInfo.InvariantCulture));

			writer.WriteStartAttribute("numberOfVariants");
			writer.WriteValue(NumberOfVariants);
			writer.WriteEndAttribute();

			writer.WriteStartAttribute("activeVariant");
			writer.WriteValue(ActiveVariantKey);
			writer.WriteEndAttribute();

			writer.WriteStartAttribute("refreshStatusCode");
			writer.WriteValue((int)RefreshStatusCode);
			writer.WriteEndAttribute();

			writer.WriteAttributeString("refreshStatusMsg", RefreshStatusMsg);

		} //WriteXml



		#region IDynamicObject Interface Members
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

		/// <summary>
		/// Returns a new empty set on every call; derived types override it to report their
		/// collections.
		/// </summary>
		public virtual HashSet<DynamicObjectId> GetObjectCollectionIds(DynamicObjectTypeId objectTypeId)
		{
			return new HashSet<DynamicObjectId>();
		}

		/// <summary>
		/// Writes an "Attributes" element whose v="1" makes the reader look for "V" children. Every
		/// attribute of ObjectType whose OfflineValueRequirement is not None is written by index,
		/// followed by each imported entry whose Value is not null. Every written id must be
		/// present in idToIndexMap or the lookup throws KeyNotFoundException.
		/// </summary>
		public void WriteOfflineAttributeValues(XmlWriter writer, Dictionary<DynamicAttributeId, int> idToIndexMap)
		{
			if (dynamicObject == null || ObjectType == null)
				return;

			//Collect the attribute ids we need to write so that we can write the right number
			//We can eliminate non-offline values and attributes with default values
			var valuesToWrite = ObjectType.Attributes.Where(a => a.OfflineValueRequirement != OfflineValueRequirements.None).ToArray();
			// The element is skipped only when both sources are empty; if every imported entry has
			// a null Value, an empty Attributes element is still written.
			if (valuesToWrite.Length == 0 && (importedAttributeValues == null || importedAttributeValues.Count == 0))
				return;

			writer.WriteStartElement("Attributes");
			writer.WriteAttributeString("v", "1");

			foreach (IDynamicAttributeType attribute in valuesToWrite)
			{
				var id = attribute.Id;
				WriteAttributeValue("Ix", idToIndexMap[id].ToString(CultureInfo.InvariantCulture), writer,
					attribute.DataType, GetAttributeValue(attribute.Id), false, -1);
			}
			if (importedAttributeValues != null)
			{
				foreach (KeyValuePair<DynamicAttributeId, AttributeInfo> attributeValuePair in importedAttributeValues)
				{
					var attributeInfo = attributeValuePair.Value;
					var value = attributeInfo.Value;
					if (value != null)
					{
						var id = attributeValuePair.Key;
						IDynamicAttributeType attributeType = ObjectType.GetAttribute(id);

						// A suppressed entry is written by its compressed id plus its value's
						// runtime type, so it can be read back without ObjectType knowing it. An
						// unsuppressed entry uses its index and the data type declared in
						// ObjectType.
						string indexText = attributeInfo.IsSuppressed
							? id.ToCompressedString()
							: idToIndexMap[id].ToString(CultureInfo.InvariantCulture);
						WriteAttributeValue(attributeInfo.IsSuppressed
							? "Id"
							: "Ix", indexText, writer, attributeInfo.IsSuppressed
							? value.GetType()
							: attributeType.DataType, value, attributeInfo.IsSuppressed, attributeInfo.ActionId);
					}
				}
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Writes an "OriginalValues" element only when the dynamic object reports at least one
		/// original value, and skips ids that ObjectType does not define.
		/// </summary>
		public void WriteOriginalAttributeValues(XmlWriter writer, Dictionary<DynamicAttributeId, int> idToIndexMap)
		{
			IDynamicObjectType objectType = ObjectType;

			if (dynamicObject == null || objectType == null)
				return;

			IEnumerable<KeyValuePair<DynamicAttributeId, object>> originalValues = GetOriginalAttributeValues();

			if (!originalValues.Any())
				return;

			writer.WriteStartElement("OriginalValues");
			writer.WriteAttributeString("v", "1");

			foreach (var attribute in originalValues)
			{
				var id = attribute.Key;
				IDynamicAttributeType attributeType = objectType.GetAttribute(id);
				if (attributeType != null)
				{
					WriteAttributeValue("Ix", idToIndexMap[id].ToString(CultureInfo.InvariantCulture), writer,
					attributeType.DataType, attribute.Value, false, -1);
				}
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Type and IsSuppressed appear only for suppressed records, and IsNull is added when the
		/// helper reports a null value. Example: with this entity's actionId at 5, an entry from
		/// action 3 gets ActionId="3", while one from action 5 gets none and reads back as 5.
		/// </summary>
		private void WriteAttributeValue(string idAttributeName, string attributeIdText, XmlWriter writer, Type dataType, object attributeValue, bool isSuppressed, int creatingActionId)
		{
			writer.WriteStartElement("V");
			writer.WriteAttributeString(idAttributeName, attributeIdText);
			if (isSuppressed)
				writer.WriteAttributeString("Type", AttributeXmlHelpers.GetOptimizedTypeString(dataType));
			if (AttributeXmlHelpers.IsNull(attributeValue)) writer.WriteAttributeString("IsNull", true.ToString());
			if (isSuppressed)
				writer.WriteAttributeString("IsSuppressed", true.ToString());
			if (creatingActionId != -1 && creatingActionId != actionId)
				writer.WriteAttributeString("ActionId", creatingActionId.ToString(CultureInfo.InvariantCulture));

			AttributeXmlHelpers.ConvertValueToXmlAndWriteString(writer, dataType, attributeValue);

			writer.WriteEndElement();
		} //WriteAttributeValue

		/// <summary>
		/// Stamps the value with the entity's current actionId.
		/// </summary>
		public void AddImportedAttributeValue(string attributeName, object attributeValue)
		{
			AddImportedAttributeValue(attributeName, attributeValue, actionId);
		}

		/// <summary>
		/// Rejects COM objects by runtime type name and strips illegal XML characters from the name
		/// and from string values. The entry starts unfinished and unsuppressed, and because it is
		/// keyed by name, a second call with the same name replaces the first value.
		/// </summary>
		public void AddImportedAttributeValue(string attributeName, object attributeValue, int creatingActionId)
		{
			if (attributeValue != null && attributeValue.GetType().FullName == "System.__ComObject")
				//  this includes objects for Excel, Word, etc.
				throw new Exception(string.Format("The value of the attribute named '{0}' is a COM object. COM objects are not allowed as attribute values!", attributeName));

			attributeName = XmlHelpers.StripIllegalXmlChars(attributeName);
			var attributeValueText = attributeValue as string;
			var attributeId = new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, attributeName, true);
			AddOrUpdateImportedAttributeValue(attributeId, attributeValueText != null ? XmlHelpers.StripIllegalXmlChars(attributeValueText) : attributeValue, false, creatingActionId, false);
		}

		/// <summary>
		/// The dictionary is created on first use. The indexer replaces any existing entry under
		/// the same id, discarding its old flags and action id.
		/// </summary>
		private void AddOrUpdateImportedAttributeValue(DynamicAttributeId attributeId, object attributeValue, bool importFinished, int creatingActionId, bool isSuppressed)
		{
			if (importedAttributeValues == null)
			{
				importedAttributeValues = new Dictionary<DynamicAttributeId, AttributeInfo>(200);
			}

			importedAttributeValues[attributeId] = new AttributeInfo(attributeValue, creatingActionId)
			{
				ImportFinished = importFinished,
				IsSuppressed = isSuppressed
			};
		}
		
		/// <summary>
		/// A null value removes the entry. An existing entry gets only its Value changed and keeps
		/// its ActionId and flags. A new entry is marked finished, so FinishAttributeImport skips
		/// it unless forced, and it is not registered with the product here.
		/// </summary>
		public void SetImportedAttributeValue(DynamicAttributeId attributeId, object attributeValue, int setterActionId)
		{
			if (importedAttributeValues == null)
			{
				importedAttributeValues = new Dictionary<DynamicAttributeId, AttributeInfo>(200);
			}
			if (attributeValue == null)
			{
				importedAttributeValues.Remove(attributeId);
				return;
			}
			AttributeInfo attributeInfo;
			importedAttributeValues.TryGetValue(attributeId, out attributeInfo);
			if (attributeInfo != null)
			{
				attributeInfo.Value = attributeValue;
			}
			else
			{
				importedAttributeValues.Add(attributeId, new AttributeInfo(attributeValue, setterActionId)
				{
					ImportFinished = true
				});
			}
		}

		/// <summary>
		/// Returns the live key collection, so changing the dictionary while a caller enumerates it
		/// makes that enumeration throw.
		/// </summary>
		public IEnumerable<DynamicAttributeId> GetImportedAttributeIds()
		{
			if (importedAttributeValues == null)
			{
				return new DynamicAttributeId[] { };
			}
			return importedAttributeValues.Keys;
		}

		/// <summary>
		/// Returns a snapshot array, so callers may remove entries while iterating the result.
		/// </summary>
		public IEnumerable<DynamicAttributeId> GetImportedAttributeIdsWithActionId(int searchActionId)
		{
			if (importedAttributeValues == null)
			{
				return new DynamicAttributeId[] { };
			}
			return importedAttributeValues.Where(
				av => av.Value.ActionId == searchActionId).Select(
				av => av.Key).ToArray();
		}
		
		/// <summary>
		/// A suppressed entry returns null, the same as an id that is absent.
		/// </summary>
		public object GetImportedAttributeValue(DynamicAttributeId attributeId)
		{
			if (importedAttributeValues == null)
			{
				return null;
			}
			AttributeInfo attributeInfo;
			importedAttributeValues.TryGetValue(attributeId, out attributeInfo);
			if (attributeInfo != null && !attributeInfo.IsSuppressed)
			{
				return attributeInfo.Value;
			}
			return null;
		}

		public void ClearImportedAttributes()
		{
			importedAttributeValues = null;
		}

		public bool RemoveImportedAttribute(DynamicAttributeId attributeId)
		{
			if (importedAttributeValues == null)
			{
				return false;
			}
			return importedAttributeValues.Remove(attributeId);
		}

		public void RemoveImportedAttributesWithActionId(int searchActionId)
		{
			if (importedAttributeValues == null)
			{
				return;
			}
			// The ids are copied to an array first because removing entries from a Dictionary
			// while enumerating it throws.
			foreach (var attributeId in importedAttributeValues.Where(
				attributeValue => attributeValue.Value.ActionId == searchActionId).Select(
					attributeValue => attributeValue.Key).ToArray())
			{
				RemoveImportedAttribute(attributeId);
			}
		}

		/// <summary>
		/// Requires ownerDoc and its product. The loop iterates a shallow copy because it may
		/// re-key the live dictionary; the AttributeInfo objects are shared, so flag updates still
		/// reach the live entries. Null values are only marked finished. Other entries are
		/// suppressed by name lookup, or else registered with the product and moved to the id it
		/// returns. Example: an unfinished A and a finished B without force process only A; a
		/// returned A' leaves A' and B.
		/// </summary>
		public void FinishAttributeImport(int creatingActionId, IList<string> suppressedAttributes, bool force)
		{
			if (importedAttributeValues == null)
				return;

			var product = ownerDoc.GetProduct();
			var importedAttributeValuesCopy = new Dictionary<DynamicAttributeId, AttributeInfo>(importedAttributeValues);

			foreach (KeyValuePair<DynamicAttributeId, AttributeInfo> attributeAndInfo in importedAttributeValuesCopy)
			{
				var attributeInfo = attributeAndInfo.Value;
				if (!attributeInfo.ImportFinished || force)
				{
					if (attributeInfo.Value != null)
					{
						DynamicAttributeId attributeId = attributeAndInfo.Key;
						bool suppressed = suppressedAttributes.Contains(attributeId.Name);
						// When forced, a name that is no longer in the list clears an earlier
						// suppression.
						attributeInfo.IsSuppressed = suppressed;
						if (!suppressed)
						{
							var newId = product.AddImportedAttributeValue(this,
										  attributeId, attributeInfo.Value.GetType(), creatingActionId, importedAttributeValuesCopy.Keys);
							if (attributeId != newId)
							{
								importedAttributeValues.Remove(attributeId);
								importedAttributeValues.Add(newId, attributeInfo);
							}
						}
					}
					attributeInfo.ImportFinished = true;
				}
			}
		}

		public int ImportedAttributeCount
		{
			get
			{
				if (importedAttributeValues == null) return 0;
				return importedAttributeValues.Count;
			}
		}

		public bool IsNew
		{
			get { return isNew; }
			set { isNew = value; }
		}

		/// <summary>
		/// Scans forward from the entity's element, first moving back from an attribute where
		/// ReadXml left the reader. The scan stops at the container's end tag, or at once if the
		/// container is empty. Elements other than the two section names are passed over, but their
		/// children are still visited by Read. The continue still advances the reader because a
		/// do-while evaluates its condition.
		/// </summary>
		protected void ReadOptionalAttributeSections(XmlReader reader, AttributeIdAndType[] attributeIds, string containingElementName)
		{
			if (reader.NodeType == XmlNodeType.Attribute)
				reader.MoveToElement();
			do
			{
				var name = reader.Name;
				if (name == containingElementName && (reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement))
				{
					break;
				}
				if (reader.NodeType != XmlNodeType.Element)
					continue;
				switch (name)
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
			OfflineAttributesHaveBeenLoaded = true;
			var buffer = ReadAttributeValuesIntoBuffer(reader, attributeIds);
			ProcessOfflineAttributeValues(buffer);
		}

		/// <summary>
		/// Values whose id carries the imported base go into the dictionary as finished, using
		/// their stored action id or this entity's. Unsuppressed ones are also registered with the
		/// product under the ActionId property, and the id the product returns is not used to
		/// re-key the entry. All other ids are handed to the product as offline values, so
		/// OwnerCadDoc must be set.
		/// </summary>
		public void ProcessOfflineAttributeValues(IEnumerable<OfflineAttributeValue> buffer)
		{
			foreach (OfflineAttributeValue offlineValue in buffer)
			{
				if (offlineValue.AttributeId.Id == DynamicAttributeId.ImportedAttributeIdBase)
				{
					AddOrUpdateImportedAttributeValue(offlineValue.AttributeId, offlineValue.AttributeValue, true, offlineValue.ActionId != -1 ? offlineValue.ActionId : actionId, offlineValue.Suppressed);
					if (!offlineValue.Suppressed)
					{
						OwnerCadDoc.GetProduct().AddImportedAttributeValue(this,
							offlineValue.AttributeId, offlineValue.AttributeValue.GetType(), ActionId, null);
					}
				}
				else
				{
					OwnerCadDoc.GetProduct().SetOfflineAttributeValue(this, offlineValue.AttributeId, offlineValue.AttributeValue);
				}
			}
		}

		/// <summary>
		/// Original values bypass the product and go straight to the current dynamic object.
		/// </summary>
		public void ReadOriginalAttributeValues(XmlReader reader, AttributeIdAndType[] attributeIds)
		{
			var buffer = ReadAttributeValuesIntoBuffer(reader, attributeIds);
			foreach (OfflineAttributeValue offlineValue in buffer)
			{
				dynamicObject.SetOriginalValue(offlineValue.AttributeId, offlineValue.AttributeValue);
			}
		}

		/// <summary>
		/// Expects the reader on a section element and returns a read-only list. A "v" attribute
		/// selects "V" children, and its absence selects "AttributeValue". Each record is
		/// identified either by "Id", which carries its own type and counts as suppressed if
		/// IsSuppressed is present at all, or by "Ix", an index into attributeIds. Example: Ix="4"
		/// takes attributeIds[4].Id and DataType, and an out-of-range index throws.
		/// </summary>
		public static IList<OfflineAttributeValue> ReadAttributeValuesIntoBuffer(XmlReader reader, AttributeIdAndType[] attributeIds)
		{
			var buffer = new List<OfflineAttributeValue>();
			if (reader.IsEmptyElement) return buffer.AsReadOnly();
			var valueNodeName = reader.GetAttribute("v") == null ? "AttributeValue" : "V";
			if (!reader.ReadToDescendant(valueNodeName))
				return buffer.AsReadOnly();

			do
			{
				DynamicAttributeId attrId;
				bool suppressedImported;
				Type type;
				string idString = reader.GetAttribute("Id");
				if (idString != null)
				{
					attrId = new DynamicAttributeId(idString);
					type = AttributeXmlHelpers.GetTypeFromOptimizedString(reader.GetAttribute("Type"));
					suppressedImported = reader.GetAttribute("IsSuppressed") != null;
				}
				else
				{
					int ix = int.Parse(reader.GetAttribute("Ix"), CultureInfo.InvariantCulture);
					attrId = attributeIds[ix].Id;
					type = attributeIds[ix].DataType;
					suppressedImported = false;
				}

				string actionIdStr = reader.GetAttribute("ActionId");
				// -1 marks a missing ActionId; ProcessOfflineAttributeValues replaces it with the
				// entity's own action id.
				int actionId = -1;
				if (actionIdStr != null)
				{
					actionId = int.Parse(actionIdStr, CultureInfo.InvariantCulture);
				}

				string isNullString = reader.GetAttribute("IsNull");
				bool isNull = isNullString != null && bool.Parse(isNullString);
				object value = AttributeXmlHelpers.ConvertValueFromXml(reader, type, isNull);
				buffer.Add(new OfflineAttributeValue(attrId, value, suppressedImported, actionId));
			}
			while (reader.ReadToNextSibling(valueNodeName));
			return buffer.AsReadOnly();
		}
		#endregion

		/// <summary>
		/// Pairs the object type's id with this entity's Id, creating a new value on each read.
		/// </summary>
		public virtual DynamicObjectId UniqueId
		{
			get
			{
				return new DynamicObjectId(ObjectType.Id, Id);
			}
		}


		public RefreshStatus RefreshStatusCode
		{
			get { return refreshStatusCode; }
			set { refreshStatusCode = value; }
		}

		public string RefreshStatusMsg
		{
			get { return refreshStatusMsg; }
			set { refreshStatusMsg = value; }
		}

		#region DynamicObject members
		/// <summary>
		/// These members forward to dynamicObject, which BranchFromOriginal and OnDeserialization
		/// replace, so values set beforehand are not carried into the new instance.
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
		public string GetOriginalAttributeValueAsText(DynamicAttributeId attributeId)
		{
			return dynamicObject.GetOriginalAttributeValueAsText(attributeId);
		}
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
		public void SetAttributeValue(DynamicAttributeId attributeId, object value, int setterActionId)
		{
			dynamicObject.SetAttributeValue(attributeId, value, setterActionId);
		}
		public void RevertAttributeValue(DynamicAttributeId attributeId)
		{
			dynamicObject.RevertAttributeValue(attributeId);
		}
		public bool HasAttribute(DynamicAttributeId attributeId)
		{
			return dynamicObject.HasAttribute(attributeId);
		}
		public DynamicValidationResult ValidateValue(DynamicAttributeId attributeId, object value)
		{
			return dynamicObject.ValidateValue(attributeId, value);
		}
		#endregion
	}
}
