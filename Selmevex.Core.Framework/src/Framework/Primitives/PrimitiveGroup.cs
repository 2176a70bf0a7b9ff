using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// A group of drawing primitives of one kind and colour, for example the triangles or the
    /// lines of an annotation. Each index list holds vertex numbers of the owning
    /// <see cref="Primitives"/>; the lists are kept by reference, so a list filled after it was
    /// added shows up in the group.
    /// </summary>
    [Serializable]
    public class PrimitiveGroup : IPrimitiveGroup
    {
        public PrimitiveGroup(PrimitiveType primitiveType, Color4f color)
            : this(primitiveType, color, GroupType.Default, 0, 1f, LineFont.Continuous)
        {
        }

        public PrimitiveGroup(PrimitiveType primitiveType, Color4f color, GroupType groupType, int groupId, float lineWidth)
            : this(primitiveType, color, groupType, groupId, lineWidth, LineFont.Continuous)
        {
        }

        public PrimitiveGroup(PrimitiveType primitiveType, Color4f color, GroupType groupType, int groupId, float lineWidth, LineFont lineFont)
        {
            GroupPrimitiveType = primitiveType;
            Color = color;
            GroupType = groupType;
            GroupId = groupId;
            LineWidth = lineWidth;
            LineFont = lineFont;
        }

        /// <summary>
        /// A copy with its own index lists.
        /// </summary>
        public PrimitiveGroup(PrimitiveGroup other)
            : this(other.GroupPrimitiveType, other.Color, other.GroupType, other.GroupId, other.LineWidth, other.LineFont)
        {
            VertexIndexData.AddRange(other.VertexIndexData.Select(list => new List<int>(list)));
        }

        public PrimitiveType GroupPrimitiveType { get; }

        public Color4f Color { get; }

        public GroupType GroupType { get; }

        /// <summary>
        /// An id given by the creator of the group, for example the pid of the edge it draws.
        /// </summary>
        public int GroupId { get; }

        /// <summary>
        /// The group id read as the unsigned cad id of the entity the group draws (for a
        /// wireframe curve, the curve's cad id).
        /// </summary>
        public uint EntityId => unchecked((uint)GroupId);

        public float LineWidth { get; }

        public LineFont LineFont { get; }

        public List<List<int>> VertexIndexData { get; } = new List<List<int>>();

        IEnumerable<IList<int>> IPrimitiveGroup.VertexIndexData => VertexIndexData;

        /// <summary>
        /// Adds one index list, kept by reference.
        /// </summary>
        public void AddVertexIndexList2(List<int> indices)
        {
            VertexIndexData.Add(indices);
        }
    }
}
