using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>
    /// The tree node of a part occurrence: a leaf of the assembly structure, left collapsed when
    /// the tree expands everything.
    /// </summary>
    public class PartOccurrence : TreeObject
    {
        public PartOccurrence(ICadPartOccurrence partOccurrence, int parentId) : base(partOccurrence, parentId)
        {
        }
    }
}
