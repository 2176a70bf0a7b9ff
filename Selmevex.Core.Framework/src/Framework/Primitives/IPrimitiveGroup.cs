using System.Collections.Generic;

namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// A group of display primitives of one kind, as index lists into the vertices.
    /// </summary>
    public interface IPrimitiveGroup
    {
        PrimitiveType GroupPrimitiveType { get; }

        IEnumerable<IList<int>> VertexIndexData { get; }
    }
}
