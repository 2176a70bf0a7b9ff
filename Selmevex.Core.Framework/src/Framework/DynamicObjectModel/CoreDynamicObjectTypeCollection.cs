using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// The object types an attribute can be put on.
    /// </summary>
    [Serializable]
    public class CoreDynamicObjectTypeCollection : IEnumerable<IDynamicObjectType>
    {
        private readonly List<IDynamicObjectType> objectTypes = new List<IDynamicObjectType>();

        /// <summary>
        /// Adds the type unless a type with the same id is already there.
        /// </summary>
        public void Add(IDynamicObjectType objectType)
        {
            if (objectType != null && !CanApplyToObjectType(objectType))
            {
                objectTypes.Add(objectType);
            }
        }

        /// <summary>
        /// True when the collection holds a type with the same id.
        /// </summary>
        public bool CanApplyToObjectType(IDynamicObjectType objectType)
        {
            return objectType != null && objectTypes.Any(t => t.Id == objectType.Id);
        }

        public IEnumerator<IDynamicObjectType> GetEnumerator()
        {
            return objectTypes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
