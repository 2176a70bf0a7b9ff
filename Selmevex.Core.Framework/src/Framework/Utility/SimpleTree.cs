namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A tree of named values, e.g. the outline of a document. The root only holds the top-level
    /// nodes; it has no name or value of its own.
    /// </summary>
    public class SimpleTree
    {
        public SimpleTree()
        {
            Root = new SimpleTreeNode(null, null);
        }

        public SimpleTreeNode Root { get; }
    }
}
