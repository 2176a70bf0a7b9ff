/*
 * Holds a step's attribute changes as two lists, new values by attribute id and attributes to
 * delete, and writes them to and reads them from the recipe XML. Adding a value replaces any
 * earlier value with the same id, and a deletion is only added if it is not already listed.
 * WriteXml writes the delete mode, then the values in list order, then the deletions. ReadXml
 * clears both lists and rebuilds them from that layout, so reading replaces the current changes
 * rather than merging with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The attribute changes of a change-attributes step, written to recipes as a "Settings"
    /// element with one "Value" child per new value and one "Delete" child per attribute listed
    /// for deletion.
    /// </summary>
    [Serializable]
    public class SetAttributesData : ISetAttributesData, ICloneable
    {
        private const string SettingsElement = "Settings";
        private const string ValueElement = "Value";
        private const string DeleteElement = "Delete";
        private const string OriginalAttribute = "Original";

        /// <summary>
        /// Entries added through AddOrUpdateAttributeValue keep one value per attribute id; ReadXml
        /// appends entries in file order without that check.
        /// </summary>
        private List<ModifiedAttributeValue> attributeValues = new List<ModifiedAttributeValue>();
        private List<LateBindingAttributeId> deletedAttributes = new List<LateBindingAttributeId>();

        /// <summary>
        /// Read-only views, so the lists can only be changed through the methods of this class.
        /// </summary>
        public IEnumerable<ModifiedAttributeValue> AttributeValues => attributeValues.AsReadOnly();

        public int AttributeValueCount => attributeValues.Count;

        public IEnumerable<LateBindingAttributeId> DeletedAttributes => deletedAttributes.AsReadOnly();

        public int DeletedAttributeCount => deletedAttributes.Count;

        public AttributeDeleteMode DeleteAttributesMode { get; set; } = AttributeDeleteMode.None;

        /// <summary>
        /// The old entry is removed first, so an updated value moves to the end and is written
        /// last. For example, values A, B and an update of A give B, A.
        /// </summary>
        public void AddOrUpdateAttributeValue(ModifiedAttributeValue modifiedAttributeValue)
        {
            RemoveAttributeValueById(modifiedAttributeValue.AttributeId);
            attributeValues.Add(modifiedAttributeValue);
        }

        /// <summary>
        /// Returns the default of ModifiedAttributeValue when the id has no value.
        /// </summary>
        public ModifiedAttributeValue GetAttributeValue(DynamicAttributeId attributeId)
        {
            return attributeValues.FirstOrDefault(v => v.AttributeId == attributeId);
        }

        public void RemoveAttributeValueById(DynamicAttributeId attributeId)
        {
            attributeValues.RemoveAll(v => v.AttributeId == attributeId);
        }

        /// <summary>
        /// Contains uses the id's equality, so adding an id that is already listed changes nothing
        /// and the list keeps its order.
        /// </summary>
        public void AddOrUpdateDeletedAttribute(LateBindingAttributeId attributeId)
        {
            if (!deletedAttributes.Contains(attributeId))
            {
                deletedAttributes.Add(attributeId);
            }
        }

        public void RemoveDeletedAttribute(LateBindingAttributeId attributeId)
        {
            deletedAttributes.Remove(attributeId);
        }

        public void ClearDeletedAttributes()
        {
            deletedAttributes.Clear();
        }

        public object Clone()
        {
            // MemberwiseClone copies DeleteAttributesMode and the list references. The next two
            // lines give the clone its own lists, so adding or removing on one object leaves the
            // other unchanged.
            SetAttributesData clone = (SetAttributesData)MemberwiseClone();
            clone.attributeValues = new List<ModifiedAttributeValue>(attributeValues);
            clone.deletedAttributes = new List<LateBindingAttributeId>(deletedAttributes);
            return clone;
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(SettingsElement);
            // Written as the enum name, which ReadXml turns back into the value with Enum.Parse.
            writer.WriteAttributeString("DeleteMode", DeleteAttributesMode.ToString());
            foreach (ModifiedAttributeValue value in attributeValues)
            {
                writer.WriteStartElement(ValueElement);
                writer.WriteAttributeString("Id", value.AttributeId.ToString());
                // The declared data type wins; otherwise the value's runtime type is used. If
                // there is neither (no declared type and a null value), no Type attribute is
                // written, and ReadXml then reads the value as string.
                Type type = value.DataType ?? value.AttributeValue?.GetType();
                // A {{{ }}} expression given for an attribute of another type is text until it
                // is evaluated, so it is written as the text it is.
                if (value.AttributeValue != null && type != null && !type.IsInstanceOfType(value.AttributeValue))
                {
                    type = value.AttributeValue.GetType();
                }
                if (type != null)
                {
                    writer.WriteAttributeString("Type", AttributeXmlHelpers.GetOptimizedTypeString(type));
                }
                if (value.HasOriginalAttributeValue)
                {
                    object original = value.GetOriginalAttributeValue();
                    // A null original is written as empty text together with the OriginalIsNull
                    // flag, because empty text alone would read back as an empty value of the type
                    // rather than null.
                    writer.WriteAttributeString(OriginalAttribute, AttributeXmlHelpers.IsNull(original) ? string.Empty : AttributeXmlHelpers.ToText(type ?? original.GetType(), original));
                    if (AttributeXmlHelpers.IsNull(original))
                    {
                        writer.WriteAttributeString("OriginalIsNull", bool.TrueString);
                    }
                }
                // ReadXml only checks whether the IsNull attribute is present, not what it says.
                if (AttributeXmlHelpers.IsNull(value.AttributeValue))
                {
                    writer.WriteAttributeString("IsNull", bool.TrueString);
                }
                else
                {
                    AttributeXmlHelpers.ConvertValueToXmlAndWriteString(writer, type, value.AttributeValue);
                }
                writer.WriteEndElement();
            }
            foreach (LateBindingAttributeId deleted in deletedAttributes)
            {
                writer.WriteStartElement(DeleteElement);
                // A deletion named by attribute name is written with its name and, unless invalid,
                // its connector; otherwise it is written by id. ReadXml uses the presence of Name
                // to pick between the two.
                if (deleted.AttributeName != null)
                {
                    writer.WriteAttributeString("Name", deleted.AttributeName);
                    if (deleted.DataConnectorId != AttributeDataConnectorId.InvalidId)
                    {
                        writer.WriteAttributeString("Connector", deleted.DataConnectorId.ToString());
                    }
                }
                else
                {
                    writer.WriteAttributeString("Id", deleted.AttributeId.ToString());
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads what WriteXml wrote. The reader must be on the Settings element and is left on
        /// its end tag (or on the element when it is empty); on any other node nothing is read.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Skips leading whitespace, comments and processing instructions, so the check below
            // sees the first element.
            reader.MoveToContent();
            if (reader.NodeType != XmlNodeType.Element || reader.Name != SettingsElement)
            {
                return;
            }
            // The lists are cleared before the empty-element check, so reading an empty Settings
            // element leaves no values and no deletions.
            attributeValues.Clear();
            deletedAttributes.Clear();
            string mode = reader.GetAttribute("DeleteMode");
            // A missing DeleteMode gives None. A name that is not a member of the enum makes
            // Enum.Parse throw.
            DeleteAttributesMode = mode != null ? (AttributeDeleteMode)Enum.Parse(typeof(AttributeDeleteMode), mode) : AttributeDeleteMode.None;
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.Read();
            // Walks the children until the Settings end tag or the end of input. Nodes other than
            // Value and Delete elements are skipped.
            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Name == SettingsElement))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == ValueElement)
                {
                    var id = new DynamicAttributeId(reader.GetAttribute("Id"));
                    string typeText = reader.GetAttribute("Type");
                    // Without a Type attribute the value and the original are read as strings,
                    // which matches how WriteXml handles a null value with no declared type.
                    Type type = typeText != null ? AttributeXmlHelpers.GetTypeFromOptimizedString(typeText) : typeof(string);
                    bool isNull = reader.GetAttribute("IsNull") != null;
                    // A step may record the value the attribute had when read; it is read before
                    // the value, which moves the reader past the element's attributes.
                    string originalText = reader.GetAttribute(OriginalAttribute);
                    // A recorded original stays null when OriginalIsNull is present, whatever the
                    // Original text says.
                    object original = originalText == null || reader.GetAttribute("OriginalIsNull") != null ? null : AttributeXmlHelpers.FromText(type, originalText);
                    object value = AttributeXmlHelpers.ConvertValueFromXml(reader, type, isNull);
                    attributeValues.Add(originalText == null ? new ModifiedAttributeValue(id, type, value) : new ModifiedAttributeValue(id, type, value, original));
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == DeleteElement)
                {
                    string name = reader.GetAttribute("Name");
                    string connector = reader.GetAttribute("Connector");
                    deletedAttributes.Add(name != null
                        ? new LateBindingAttributeId(name, connector != null ? new AttributeDataConnectorId(connector) : AttributeDataConnectorId.InvalidId)
                        : new LateBindingAttributeId(new DynamicAttributeId(reader.GetAttribute("Id"))));
                }
                reader.Read();
            }
        }
    }
}
