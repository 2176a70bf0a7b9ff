using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// A mesh face made of triangle strips. A face made without a colour shows its part's colour
    /// (HasColorAttribute is false).
    /// </summary>
    [Serializable]
    public class TriStripFace : ITriStripFace
    {
        public TriStripFace()
        {
            Color = Color4f.DefaultColor;
        }

        public TriStripFace(Color4f color)
        {
            Color = color;
            HasColorAttribute = true;
        }

        public int FacePid { get; set; }

        public Color4f Color { get; set; }

        public bool HasColorAttribute { get; set; }

        public List<TriStrip> StripData { get; } = new List<TriStrip>();

        /// <summary>
        /// True when the two faces share at least one triangle edge, compared by the edge's end
        /// coordinates so that unwelded meshes are handled too. A face is not adjacent to itself.
        /// </summary>
        public bool IsAdjacentTo(TriStripFace other, PartMesh mesh)
        {
            if (other == null || ReferenceEquals(other, this))
            {
                return false;
            }

            var edges = new HashSet<(float, float, float, float, float, float)>();
            foreach (int[] triangle in GetTriangles())
            {
                for (int i = 0; i < 3; i++)
                {
                    edges.Add(EdgeKey(mesh, triangle[i], triangle[(i + 1) % 3]));
                }
            }

            foreach (int[] triangle in other.GetTriangles())
            {
                for (int i = 0; i < 3; i++)
                {
                    if (edges.Contains(EdgeKey(mesh, triangle[i], triangle[(i + 1) % 3])))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The drawn triangles of all strips as mesh vertex numbers, in their drawing winding.
        /// Stitching triangles that repeat a vertex are left out.
        /// </summary>
        internal IEnumerable<int[]> GetTriangles()
        {
            foreach (TriStrip strip in StripData)
            {
                List<int> v = strip.vertexList;
                for (int i = 0; i + 2 < v.Count; i++)
                {
                    int a = v[i], b = v[i + 1], c = v[i + 2];
                    if (a == b || b == c || a == c)
                    {
                        continue;
                    }

                    yield return (i & 1) == 0 ? new[] { a, b, c } : new[] { b, a, c };
                }
            }
        }

        private static (float, float, float, float, float, float) EdgeKey(PartMesh mesh, int vertexA, int vertexB)
        {
            Coords3f a = mesh.PositionList[mesh.Vertex2PositionMap[vertexA]];
            Coords3f b = mesh.PositionList[mesh.Vertex2PositionMap[vertexB]];
            bool aFirst = a.x < b.x || (a.x == b.x && (a.y < b.y || (a.y == b.y && a.z <= b.z)));
            return aFirst ? (a.x, a.y, a.z, b.x, b.y, b.z) : (b.x, b.y, b.z, a.x, a.y, a.z);
        }
    }
}
