using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    public enum QueryRelationship
    {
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
        None,
        Or,
        TheObject,
        TheObjectsParent
    }
}
