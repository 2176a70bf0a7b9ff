/*
 * Describes one property tree entry as an integer ID, its parent's ID, a name and an associated
 * object, visible only inside this assembly.
 */
using Selmevex.Core.Component.UI.Implementation.CommonControls.PropertyGrid;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls.PropertyGrid
{
    internal interface IPropertyTreeItem
    {
        int ID { get; }
        int ParentID { get; }
        string Name { get; }
        object PropertyObject { get; }
    }
}
