using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A node of a <see cref="SimpleTree"/>: a name, a value and the child nodes in order.
    /// </summary>
    public class SimpleTreeNode
    {
        private readonly List<SimpleTreeNode> nodes = new List<SimpleTreeNode>();

        public SimpleTreeNode(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }

        /// <summary>
        /// The child nodes; add to this list to build the tree.
        /// </summary>
        public IList<SimpleTreeNode> Nodes => nodes;
    }
}
