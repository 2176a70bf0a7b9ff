using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An ordered set of core entity ids, such as the entities a GD&amp;T annotation is
    /// associated with. Adding an id that is already present does nothing.
    /// </summary>
    [Serializable]
    public class CoreEntityIdCollection : IEnumerable<CoreEntityId>
    {
        private const string ItemElement = "Id";

        private readonly List<CoreEntityId> ids = new List<CoreEntityId>();

        public int Count => ids.Count;

        public void Add(CoreEntityId id)
        {
            if (id != null && !ids.Contains(id))
            {
                ids.Add(id);
            }
        }

        public bool Remove(CoreEntityId id)
        {
            return ids.Remove(id);
        }

        public void Clear()
        {
            ids.Clear();
        }

        /// <summary>
        /// A copy in which ids whose parent was the old owner now have the new owner as parent.
        /// </summary>
        public CoreEntityIdCollection DeepCopy(int oldOwnerId, int newOwnerId)
        {
            CoreEntityIdCollection copy = new CoreEntityIdCollection();
            foreach (CoreEntityId id in ids)
            {
                copy.Add(id.HasParentId && id.ParentId == oldOwnerId
                    ? new CoreEntityId(id.EntityType, id.EntityId, newOwnerId, id.OccurrenceBreadcrumb)
                    : id);
            }
            return copy;
        }

        /// <summary>
        /// Writes one element per id inside the element the caller has opened.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            foreach (CoreEntityId id in ids)
            {
                writer.WriteElementString(ItemElement, id.ToString());
            }
        }

        /// <summary>
        /// Reads the ids written by WriteXml. The reader is on the start of the element named
        /// elementName and is left on its end (or on the element itself when it is empty).
        /// </summary>
        public void ReadXml(XmlReader reader, string elementName)
        {
            reader.MoveToElement();
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.Read();
            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Name == elementName))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == ItemElement)
                {
                    Add(CoreEntityId.FromString(reader.ReadElementContentAsString()));
                }
                else
                {
                    reader.Read();
                }
            }
        }

        public IEnumerator<CoreEntityId> GetEnumerator()
        {
            return ids.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
