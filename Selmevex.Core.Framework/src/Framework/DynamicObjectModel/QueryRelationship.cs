using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// Which objects, relative to the object being searched, a query token is checked on.
    /// </summary>
    public enum QueryRelationship
    {
        /// <summary>
        /// The object itself; also the value of a token that names no relationship.
        /// </summary>
        TheObject,
        None = TheObject,
        And,
        AndNot,
        AnyAncestors,
        AnyChild,
        AnyDescendants,
        AnySibling,
        EveryAncestor,
        EveryChild,
        EveryDescendant,
        EverySibling,
        Or,
        TheObjectsParent
    }
}
