using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// Display primitives: vertices and groups of index lists drawing them.
    /// </summary>
    public interface IPrimitives
    {
        int VertexCount { get; }

        IList<PrimitiveGroup> PrimitiveGroups { get; }

        int PrimitiveGroupCount { get; }

        int AddVertex(Vector3d vertex);

        int AddVertex(float x, float y, float z);

        void AddPrimitiveGroup(PrimitiveGroup group);

        void AddVertexIndexList(PrimitiveGroup group, List<int> indices);

        ImmutablePrimitiveCoord GetVertex(int index);

        BBox GetBBox();

        void Compress();

        /// <summary>
        /// Appends the vertices and groups of other primitives after these.
        /// </summary>
        void AppendPrimitives(IPrimitives other);

        int AddVertex(Mesh.Coords3f vertex);

        /// <summary>
        /// Replaces the vertex list by the given vertices (index lists keep their numbers).
        /// </summary>
        void ReplaceVertices(IList<Mesh.Coords3f> newVertices);

        /// <summary>
        /// The group of that kind and colour (continuous, width 1) these primitives hold, added
        /// when there is none yet.
        /// </summary>
        PrimitiveGroup NewOrReusePrimitiveGroup(PrimitiveType primitiveType, Color4f color);

        /// <summary>
        /// The group of that kind, colour, line font and width, added when there is none yet.
        /// </summary>
        PrimitiveGroup NewOrReusePrimitiveGroup(PrimitiveType primitiveType, Color4f color, LineFont lineFont, float lineWidth);
    }
}
