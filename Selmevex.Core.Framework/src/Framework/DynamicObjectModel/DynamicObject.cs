using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The attribute state of one object: original values (as imported), values set by recipe
    /// actions, and deleted attributes. Values of attributes that have a data connector are read
    /// from and written through the connector; the others are kept here.
    /// </summary>
    public class DynamicObject
    {
        private readonly IDynamicObject owner;
        private readonly Dictionary<DynamicAttributeId, SetValue> setValues = new Dictionary<DynamicAttributeId, SetValue>();
        private readonly Dictionary<DynamicAttributeId, object> originalValues = new Dictionary<DynamicAttributeId, object>();
        private readonly HashSet<DynamicAttributeId> deletedAttributeIds = new HashSet<DynamicAttributeId>();

        /// <param name="objectType">The type whose attributes the object has.</param>
        /// <param name="owner">The object the state belongs to; it is handed to the data connectors.</param>
        public DynamicObject(IDynamicObjectType objectType, IDynamicObject owner)
        {
            ObjectType = objectType;
            this.owner = owner;
        }

        public IDynamicObjectType ObjectType { get; }

        public IEnumerable<DynamicAttributeId> DeletedAttributeIds => deletedAttributeIds.ToArray();

        public IEnumerable<IDynamicAttributeType> AttributesNotDeleted =>
            ObjectType == null ? Enumerable.Empty<IDynamicAttributeType>() : ObjectType.Attributes.Where(a => !deletedAttributeIds.Contains(a.Id)).ToArray();

        public bool HasAttribute(DynamicAttributeId attributeId)
        {
            return GetAttribute(attributeId) != null;
        }

        /// <summary>
        /// The current value: null for a deleted attribute; otherwise the connector's value, or
        /// the value set by an action, or the original value.
        /// </summary>
        public object GetAttributeValue(DynamicAttributeId attributeId)
        {
            if (deletedAttributeIds.Contains(attributeId))
            {
                return null;
            }
            IDynamicAttributeType attribute = GetAttribute(attributeId);
            if (attribute?.DataConnector != null)
            {
                return attribute.DataConnector.GetValue(owner, attributeId);
            }
            if (setValues.TryGetValue(attributeId, out SetValue set))
            {
                return set.Value;
            }
            return GetOriginalAttributeValue(attributeId);
        }

        public string GetAttributeValueAsText(DynamicAttributeId attributeId)
        {
            return ToText(GetAttributeValue(attributeId));
        }

        /// <summary>
        /// The value recorded on import; for an attribute kept by a data connector (imported
        /// attributes), the connector's value as long as no action has changed it.
        /// </summary>
        public object GetOriginalAttributeValue(DynamicAttributeId attributeId)
        {
            if (originalValues.TryGetValue(attributeId, out object value))
            {
                return value;
            }
            IDynamicAttributeType attribute = GetAttribute(attributeId);
            return attribute?.DataConnector != null && !setValues.ContainsKey(attributeId)
                ? attribute.DataConnector.GetValue(owner, attributeId)
                : null;
        }

        public string GetOriginalAttributeValueAsText(DynamicAttributeId attributeId)
        {
            return ToText(GetOriginalAttributeValue(attributeId));
        }

        public IEnumerable<KeyValuePair<DynamicAttributeId, object>> GetOriginalAttributeValues()
        {
            return originalValues.ToArray();
        }

        /// <summary>
        /// Records the value an attribute had on import. The attribute need not be in the schema.
        /// </summary>
        public void SetOriginalValue(DynamicAttributeId attributeId, object value)
        {
            originalValues[attributeId] = value;
        }

        /// <summary>
        /// Sets the value on behalf of a recipe action. Throws DynamicAttributeNotFoundException
        /// when the type has no such attribute.
        /// </summary>
        public void SetAttributeValue(DynamicAttributeId attributeId, object value, int setterActionId)
        {
            IDynamicAttributeType attribute = GetExistingAttribute(attributeId);
            if (attribute.DataConnector != null && !setValues.ContainsKey(attributeId) && !originalValues.ContainsKey(attributeId))
            {
                // The connector holds only the current value, so the first change keeps the original.
                originalValues[attributeId] = attribute.DataConnector.GetValue(owner, attributeId);
            }
            setValues[attributeId] = new SetValue(value, setterActionId);
            attribute.DataConnector?.SetValue(owner, attributeId, value, setterActionId);
        }

        /// <summary>
        /// Gives the attribute back its original value. Throws DynamicAttributeNotFoundException
        /// when the type has no such attribute.
        /// </summary>
        public void RevertAttributeValue(DynamicAttributeId attributeId)
        {
            IDynamicAttributeType attribute = GetExistingAttribute(attributeId);
            setValues.Remove(attributeId);
            attribute.DataConnector?.RevertValue(owner, attributeId, GetOriginalAttributeValue(attributeId));
        }

        public bool HasValueBeenSet(DynamicAttributeId attributeId)
        {
            return setValues.ContainsKey(attributeId);
        }

        public bool HasValueBeenSetByAction(DynamicAttributeId attributeId, HashSet<int> actionIds)
        {
            return setValues.TryGetValue(attributeId, out SetValue set) && actionIds != null && actionIds.Contains(set.ActionId);
        }

        /// <summary>
        /// Makes the original values of these attributes their current values, where no action
        /// has set a value and an original value exists.
        /// </summary>
        public void PreserveAttributeValues(DynamicAttributeId[] idsToPreserve)
        {
            if (idsToPreserve == null)
            {
                return;
            }
            foreach (DynamicAttributeId id in idsToPreserve)
            {
                if (!setValues.ContainsKey(id) && originalValues.TryGetValue(id, out object original))
                {
                    setValues[id] = new SetValue(original, -1);
                    GetAttribute(id)?.DataConnector?.SetValue(owner, id, original, -1);
                }
            }
        }

        public void DeleteAttribute(DynamicAttributeId attributeId)
        {
            deletedAttributeIds.Add(attributeId);
        }

        public void DeleteAllAttributes()
        {
            if (ObjectType == null)
            {
                return;
            }
            foreach (IDynamicAttributeType attribute in ObjectType.Attributes)
            {
                deletedAttributeIds.Add(attribute.Id);
            }
        }

        public void UndeleteAttribute(DynamicAttributeId attributeId)
        {
            deletedAttributeIds.Remove(attributeId);
        }

        /// <summary>
        /// Returns true when any attribute was deleted before.
        /// </summary>
        public bool UndeleteAllAttributes()
        {
            bool anyDeleted = deletedAttributeIds.Count > 0;
            deletedAttributeIds.Clear();
            return anyDeleted;
        }

        public bool IsAttributeDeleted(DynamicAttributeId attributeId)
        {
            return deletedAttributeIds.Contains(attributeId);
        }

        /// <summary>
        /// Checks a value against the attribute's definition: the attribute must exist and be
        /// editable, the value must fit the data type, and a strict enumeration only accepts its
        /// listed values.
        /// </summary>
        public DynamicValidationResult ValidateValue(DynamicAttributeId attributeId, object value)
        {
            IDynamicAttributeType attribute = GetAttribute(attributeId);
            if (attribute == null)
            {
                return new DynamicValidationResult(string.Format(CultureInfo.CurrentCulture, "Attribute '{0}' does not exist.", attributeId.Name));
            }
            if (attribute.IsReadOnly)
            {
                return new DynamicValidationResult(string.Format(CultureInfo.CurrentCulture, "Attribute '{0}' cannot be changed.", attribute.DisplayName));
            }
            if (value == null)
            {
                return new DynamicValidationResult();
            }
            if (attribute.DataType != null && !attribute.DataType.IsInstanceOfType(value))
            {
                try
                {
                    value = Convert.ChangeType(value, attribute.DataType, CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
                {
                    return new DynamicValidationResult(string.Format(CultureInfo.CurrentCulture, "'{0}' is not a valid value for attribute '{1}'.", value, attribute.DisplayName));
                }
            }
            if (attribute.IsStrictEnumeration && attribute.PossibleEnumeratedValues != null && !attribute.PossibleEnumeratedValues.Contains(value))
            {
                return new DynamicValidationResult(string.Format(CultureInfo.CurrentCulture, "'{0}' is not one of the allowed values of attribute '{1}'.", value, attribute.DisplayName));
            }
            return new DynamicValidationResult();
        }

        private IDynamicAttributeType GetAttribute(DynamicAttributeId attributeId)
        {
            return ObjectType?.GetAttribute(attributeId);
        }

        private IDynamicAttributeType GetExistingAttribute(DynamicAttributeId attributeId)
        {
            return GetAttribute(attributeId) ?? throw new DynamicAttributeNotFoundException(attributeId);
        }

        private static string ToText(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private struct SetValue
        {
            public SetValue(object value, int actionId)
            {
                Value = value;
                ActionId = actionId;
            }

            public object Value { get; }

            public int ActionId { get; }
        }
    }
}
