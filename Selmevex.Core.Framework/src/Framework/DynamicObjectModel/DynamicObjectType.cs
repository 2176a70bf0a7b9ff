/*
 * Holds an object type's attribute list behind one lock, so it can be changed and read from
 * several threads. Readers of the list get array copies taken under the lock, so enumerating never
 * races with AddAttribute, RemoveAttributeWithActionIdAndAttributeId or Clear. The type has no
 * base types: the own-attribute members give the same results as the plain ones. Adding an
 * attribute whose id is already present replaces it in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// An object type with a list of attributes kept in the order they were added.
    /// </summary>
    [Serializable]
    public class DynamicObjectType : IDynamicObjectType
    {
        private readonly List<IDynamicAttributeType> attributes = new List<IDynamicAttributeType>();
        /// <summary>
        /// Every read and write of attributes takes this lock.
        /// </summary>
        private readonly object syncRoot = new object();

        public DynamicObjectType(DynamicObjectTypeId id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }

        public DynamicObjectTypeId Id { get; }

        public string DisplayName { get; }

        /// <summary>
        /// A fresh copy on each read, so later adds do not show in an enumeration already started.
        /// </summary>
        public IEnumerable<IDynamicAttributeType> Attributes => Snapshot();

        public IEnumerable<IDynamicAttributeType> OwnAttributes => Snapshot();

        public int AttributeCount
        {
            get
            {
                lock (syncRoot)
                {
                    return attributes.Count;
                }
            }
        }

        public IDynamicAttributeType GetAttribute(DynamicAttributeId attributeId)
        {
            lock (syncRoot)
            {
                // Linear search for the first match by id, or null when there is none.
                return attributes.FirstOrDefault(a => a.Id == attributeId);
            }
        }

        public IDynamicAttributeType GetOwnAttribute(DynamicAttributeId attributeId)
        {
            return GetAttribute(attributeId);
        }

        public void AddAttribute(IDynamicAttributeType attribute)
        {
            if (attribute == null)
            {
                throw new ArgumentNullException(nameof(attribute));
            }
            lock (syncRoot)
            {
                // Replacing keeps the position: with [A, B, C], adding a new B gives [A, new B,
                // C], not [A, C, new B].
                int index = attributes.FindIndex(a => a.Id == attribute.Id);
                if (index >= 0)
                {
                    attributes[index] = attribute;
                }
                else
                {
                    attributes.Add(attribute);
                }
            }
        }

        public bool RemoveAttributeWithActionIdAndAttributeId(int actionId, DynamicAttributeId attributeId)
        {
            lock (syncRoot)
            {
                // Removes the attribute only when that action created it; true when at least one
                // entry went.
                return attributes.RemoveAll(a => a.Id == attributeId && a.HasCreatingActionId(actionId)) > 0;
            }
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                attributes.Clear();
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }

        private IList<IDynamicAttributeType> Snapshot()
        {
            lock (syncRoot)
            {
                return attributes.ToArray();
            }
        }
    }
}
