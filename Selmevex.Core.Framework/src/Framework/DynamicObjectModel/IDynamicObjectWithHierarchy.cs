using System.Collections.Generic;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// A dynamic object that sits in a tree, such as an occurrence, so queries can look at its
    /// parent, children and descendants.
    /// </summary>
    public interface IDynamicObjectWithHierarchy : IDynamicObject
    {
        /// <summary>
        /// The parent, or null at the top of the tree.
        /// </summary>
        IDynamicObjectWithHierarchy ParentDynamic { get; }

        IEnumerable<IDynamicObjectWithHierarchy> GetChildren();

        IEnumerable<IDynamicObjectWithHierarchy> GetAllDescendants();
    }
}
