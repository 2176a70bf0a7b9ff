using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// The triangle mesh of a part or body. Positions and normals are kept in two lists; a mesh
    /// vertex pairs one position with one normal through Vertex2PositionMap and Vertex2NormalMap.
    /// Faces hold triangle strips of vertex numbers, and edges are kept as polylines.
    /// </summary>
    [Serializable]
    public class PartMesh : IPartMesh
    {
        public PartMesh()
        {
        }

        /// <summary>
        /// Builds a mesh from display primitives: each triangle-type group becomes one face with the
        /// group's colour, each line-type group becomes edges. When the primitives hold normals, the
        /// triangle index lists are (normal, vertex) pairs; otherwise they are plain vertex indices
        /// and flat normals are computed. Face pids are numbered from 1.
        /// </summary>
        public PartMesh(Primitives primitives)
        {
            foreach (ImmutablePrimitiveCoord position in primitives.Vertices)
            {
                PositionList.Add(position.ToCoords3f());
            }

            foreach (ImmutablePrimitiveCoord normal in primitives.Normals)
            {
                NormalList.Add(normal.ToCoords3f());
            }

            bool indexPairs = NormalList.Count > 0;
            var vertexLookup = new Dictionary<(int, int), int>();
            int nextFacePid = 1;
            foreach (PrimitiveGroup group in primitives.PrimitiveGroups)
            {
                if (IsLineType(group.GroupPrimitiveType))
                {
                    foreach (IList<int> indices in group.VertexIndexData)
                    {
                        var edge = new EdgeCurve(group.GroupId);
                        edge.Points.AddRange(indices.Select(i => PositionList[i]));
                        EdgeList.Add(edge);
                    }

                    continue;
                }

                if (!IsSurfaceType(group.GroupPrimitiveType))
                {
                    continue;
                }

                var face = new TriStripFace(group.Color) { FacePid = nextFacePid++ };
                foreach (IList<int> indices in group.VertexIndexData)
                {
                    var corners = new List<(int position, int normal)>();
                    if (indexPairs)
                    {
                        for (int i = 0; i + 1 < indices.Count; i += 2)
                        {
                            corners.Add((indices[i + 1], indices[i]));
                        }
                    }
                    else
                    {
                        corners.AddRange(indices.Select(i => (i, -1)));
                    }

                    foreach ((int, int)[] triangle in SplitIntoTriangles(group.GroupPrimitiveType, corners))
                    {
                        AddTriangle(face, triangle, vertexLookup);
                    }
                }

                TriStripFaceList.Add(face);
            }
        }

        public List<Coords3f> PositionList { get; } = new List<Coords3f>();

        public List<Coords3f> NormalList { get; } = new List<Coords3f>();

        public List<int> Vertex2PositionMap { get; } = new List<int>();

        public List<int> Vertex2NormalMap { get; } = new List<int>();

        public List<TriStripFace> TriStripFaceList { get; } = new List<TriStripFace>();

        public List<EdgeCurve> EdgeList { get; } = new List<EdgeCurve>();

        public int FaceCount => TriStripFaceList.Count;

        /// <summary>
        /// Approximate bytes held by the mesh data: coordinates, vertex maps and strip indices.
        /// </summary>
        public int MeshMemoryUsage
        {
            get
            {
                long bytes = (PositionList.Count + NormalList.Count) * 12L
                             + (Vertex2PositionMap.Count + Vertex2NormalMap.Count) * 4L
                             + TriStripFaceList.Sum(f => f.StripData.Sum(s => s.vertexList.Count * 4L))
                             + EdgeList.Sum(e => e.Points.Count * 12L);
                return (int)System.Math.Min(int.MaxValue, bytes);
            }
        }

        /// <summary>
        /// The colour carried by most faces with a colour of their own (the first one met wins a
        /// tie), or null when no face has a colour.
        /// </summary>
        public Color4f DominantColor
        {
            get
            {
                var counts = new Dictionary<Color4f, int>();
                Color4f best = null;
                int bestCount = 0;
                foreach (TriStripFace face in TriStripFaceList.Where(f => f.HasColorAttribute && f.Color != null))
                {
                    counts.TryGetValue(face.Color, out int count);
                    counts[face.Color] = ++count;
                    if (count > bestCount)
                    {
                        best = face.Color;
                        bestCount = count;
                    }
                }

                return best;
            }
        }

        /// <summary>
        /// Adds copies of the other mesh's data after this mesh's own; face pids are kept.
        /// </summary>
        public void Append(IPartMesh other)
        {
            int positionOffset = PositionList.Count;
            int normalOffset = NormalList.Count;
            int vertexOffset = Vertex2PositionMap.Count;
            PositionList.AddRange(other.PositionList);
            NormalList.AddRange(other.NormalList);
            Vertex2PositionMap.AddRange(other.Vertex2PositionMap.Select(p => p + positionOffset));
            Vertex2NormalMap.AddRange(other.Vertex2NormalMap.Select(n => n + normalOffset));
            foreach (TriStripFace face in other.TriStripFaceList)
            {
                TriStripFaceList.Add(CopyFace(face, v => v + vertexOffset, false));
            }

            if (other is PartMesh otherMesh)
            {
                foreach (EdgeCurve edge in otherMesh.EdgeList)
                {
                    EdgeList.Add(CopyEdge(edge));
                }
            }
        }

        /// <summary>
        /// Adds copies of the other mesh's vertices after this mesh's own, and each of its faces'
        /// strips to the first face here of the same colour (faces without a colour of their own
        /// go together); a face with no such match is added as it is.
        /// </summary>
        public void AppendStrips(IPartMesh other)
        {
            int firstAppended = TriStripFaceList.Count;
            Append(other);
            List<TriStripFace> appended = TriStripFaceList.GetRange(firstAppended, TriStripFaceList.Count - firstAppended);
            TriStripFaceList.RemoveRange(firstAppended, appended.Count);
            foreach (TriStripFace face in appended)
            {
                TriStripFace match = TriStripFaceList.FirstOrDefault(f => f.HasColorAttribute == face.HasColorAttribute
                    && (!f.HasColorAttribute || Equals(f.Color, face.Color)));
                if (match == null)
                {
                    TriStripFaceList.Add(face);
                }
                else
                {
                    match.StripData.AddRange(face.StripData);
                }
            }
        }

        /// <summary>
        /// Adds the face; one that is not a TriStripFace is added as a TriStripFace copy.
        /// </summary>
        public void AddFace(ITriStripFace face)
        {
            if (!(face is TriStripFace triStripFace))
            {
                triStripFace = new TriStripFace { FacePid = face.FacePid, Color = face.Color, HasColorAttribute = face.HasColorAttribute };
                triStripFace.StripData.AddRange(face.StripData);
            }

            TriStripFaceList.Add(triStripFace);
        }

        public void BurnDefaultColorIntoMesh(Color4f color)
        {
            foreach (TriStripFace face in TriStripFaceList.Where(f => !f.HasColorAttribute))
            {
                face.Color = color;
                face.HasColorAttribute = true;
            }
        }

        /// <summary>
        /// A copy with the same positions, normals and vertices, and only the faces whose own
        /// colour packs to the same value as the colour; faces without a colour are left out.
        /// </summary>
        public PartMesh CopyByColor(Color4f color)
        {
            var copy = new PartMesh();
            copy.PositionList.AddRange(PositionList);
            copy.NormalList.AddRange(NormalList);
            copy.Vertex2PositionMap.AddRange(Vertex2PositionMap);
            copy.Vertex2NormalMap.AddRange(Vertex2NormalMap);
            uint packed = color.ToUint32();
            foreach (TriStripFace face in TriStripFaceList.Where(f => f.HasColorAttribute && f.Color != null && f.Color.ToUint32() == packed))
            {
                copy.TriStripFaceList.Add(CopyFace(face, v => v, false));
            }
            return copy;
        }

        /// <summary>
        /// Positions and edge points go through the whole matrix; normals through its rotation
        /// part only and are made unit length again.
        /// </summary>
        public void ApplyTransform(Matrix4x4 transform)
        {
            for (int i = 0; i < PositionList.Count; i++)
            {
                Coords3f p = PositionList[i];
                PositionList[i] = new Coords3f(transform.TransformPosition(ToVector(p)));
            }
            for (int i = 0; i < NormalList.Count; i++)
            {
                NormalList[i] = new Coords3f(transform.TransformNormal(ToVector(NormalList[i])).NormalizeInPlace());
            }
            foreach (EdgeCurve edge in EdgeList)
            {
                for (int i = 0; i < edge.Points.Count; i++)
                {
                    edge.Points[i] = new Coords3f(transform.TransformPosition(ToVector(edge.Points[i])));
                }
            }
        }

        public int GetLargestFaceId()
        {
            return GetHighestFacePid();
        }

        public PartMesh Copy()
        {
            var copy = new PartMesh();
            copy.Append(this);
            return copy;
        }

        /// <summary>
        /// A copy whose normals point the other way and whose triangles wind the other way, so it
        /// shows the back side of every face.
        /// </summary>
        public PartMesh CopyWithFlippedNormals()
        {
            var copy = new PartMesh();
            copy.PositionList.AddRange(PositionList);
            copy.NormalList.AddRange(NormalList.Select(n => new Coords3f(-n.x, -n.y, -n.z)));
            copy.Vertex2PositionMap.AddRange(Vertex2PositionMap);
            copy.Vertex2NormalMap.AddRange(Vertex2NormalMap);
            foreach (TriStripFace face in TriStripFaceList)
            {
                copy.TriStripFaceList.Add(CopyFace(face, v => v, true));
            }

            foreach (EdgeCurve edge in EdgeList)
            {
                copy.EdgeList.Add(CopyEdge(edge));
            }

            return copy;
        }

        public BBox GetBBox()
        {
            var box = new BBox();
            foreach (Coords3f position in PositionList)
            {
                box.Add(new Vector3d(position.x, position.y, position.z));
            }

            return box;
        }

        /// <summary>
        /// The box around the positions the face's strips use.
        /// </summary>
        public BBox GetBBox(TriStripFace face)
        {
            var box = new BBox();
            foreach (Coords3f position in FacePositions(face))
            {
                box.Add(new Vector3d(position.x, position.y, position.z));
            }

            return box;
        }

        /// <summary>
        /// The face position with the greatest X; ties go to the greater Y, then the greater Z. It
        /// does not depend on the vertex order, so equal faces give equal points.
        /// </summary>
        public Coords3f GetExtremePoint(TriStripFace face)
        {
            Coords3f best = default(Coords3f);
            bool found = false;
            foreach (Coords3f p in FacePositions(face))
            {
                if (!found || p.x > best.x || (p.x == best.x && (p.y > best.y || (p.y == best.y && p.z > best.z))))
                {
                    best = p;
                    found = true;
                }
            }

            return best;
        }

        /// <summary>
        /// The area-weighted centroid of the face's triangles, with their total area. A face
        /// without area gives the plain average of its positions.
        /// </summary>
        public Vector3d GetCentroidAndArea(TriStripFace face, out double area)
        {
            area = 0;
            var weighted = new Vector3d();
            foreach (int[] triangle in face.GetTriangles())
            {
                Vector3d a = Position(triangle[0]), b = Position(triangle[1]), c = Position(triangle[2]);
                double triangleArea = b.Subtract(a).Cross(c.Subtract(a)).Length() / 2.0;
                area += triangleArea;
                weighted = weighted.ScaleAndAdd(a.Add(b).AddInPlace(c), triangleArea / 3.0);
            }

            if (area > 0)
            {
                return weighted.ScaleInPlace(1.0 / area);
            }

            var sum = new Vector3d();
            int count = 0;
            foreach (Coords3f p in FacePositions(face))
            {
                sum.AddInPlace(ToVector(p));
                count++;
            }

            return count == 0 ? sum : sum.ScaleInPlace(1.0 / count);
        }

        /// <summary>
        /// The highest face pid, or 0 for a mesh without faces.
        /// </summary>
        public int GetHighestFacePid()
        {
            return TriStripFaceList.Count == 0 ? 0 : TriStripFaceList.Max(f => f.FacePid);
        }

        public void RenumberFacePids(int offset)
        {
            foreach (TriStripFace face in TriStripFaceList)
            {
                face.FacePid += offset;
            }
        }

        /// <summary>
        /// The number of drawn triangles.
        /// </summary>
        public int GetNumberOfPolygons()
        {
            return TriStripFaceList.Sum(f => f.GetTriangles().Count());
        }

        /// <summary>
        /// The first face with the pid, or null.
        /// </summary>
        public TriStripFace FindFace(int facePid)
        {
            return TriStripFaceList.FirstOrDefault(f => f.FacePid == facePid);
        }

        public EdgeCurve FindEdgeByPid(int edgePid)
        {
            return EdgeList.FirstOrDefault(e => e.EdgePid == edgePid);
        }

        /// <summary>
        /// Removes every edge curve; the faces are kept.
        /// </summary>
        public void ClearEdges()
        {
            EdgeList.Clear();
        }

        /// <summary>
        /// Adds an edge curve; one of another kind is copied into an <see cref="EdgeCurve"/>.
        /// </summary>
        public void AddEdge(IEdgeCurve edge)
        {
            if (edge is EdgeCurve edgeCurve)
            {
                EdgeList.Add(edgeCurve);
                return;
            }

            var copy = new EdgeCurve(edge.EdgePid);
            copy.Points.AddRange(edge.Points);
            EdgeList.Add(copy);
        }

        /// <summary>
        /// Drops the positions, normals and vertices no face strip uses and renumbers the rest in
        /// first-use order. With <paramref name="joinVertexData"/>, vertices with an equal
        /// position and normal become one. Edge curves lose repeated consecutive points, and
        /// edges left with no points are removed.
        /// </summary>
        public void CompressAndMergeFaceAndEdgeIndices(bool joinVertexData)
        {
            var positions = new List<Coords3f>();
            var normals = new List<Coords3f>();
            var vertexToPosition = new List<int>();
            var vertexToNormal = new List<int>();
            var positionMap = new Dictionary<int, int>();
            var normalMap = new Dictionary<int, int>();
            var vertexMap = new Dictionary<int, int>();
            var joinedVertices = new Dictionary<((float, float, float), (float, float, float)), int>();

            int MapVertex(int vertex)
            {
                if (vertexMap.TryGetValue(vertex, out int mapped))
                {
                    return mapped;
                }

                Coords3f position = PositionList[Vertex2PositionMap[vertex]];
                Coords3f normal = NormalList[Vertex2NormalMap[vertex]];
                var key = ((position.x, position.y, position.z), (normal.x, normal.y, normal.z));
                if (!joinVertexData || !joinedVertices.TryGetValue(key, out mapped))
                {
                    mapped = vertexToPosition.Count;
                    vertexToPosition.Add(MapIndex(Vertex2PositionMap[vertex], PositionList, positions, positionMap));
                    vertexToNormal.Add(MapIndex(Vertex2NormalMap[vertex], NormalList, normals, normalMap));
                    if (joinVertexData)
                    {
                        joinedVertices.Add(key, mapped);
                    }
                }

                vertexMap.Add(vertex, mapped);
                return mapped;
            }

            foreach (TriStripFace face in TriStripFaceList)
            {
                foreach (TriStrip strip in face.StripData)
                {
                    for (int i = 0; i < strip.vertexList.Count; i++)
                    {
                        strip.vertexList[i] = MapVertex(strip.vertexList[i]);
                    }
                }
            }

            PositionList.Clear();
            PositionList.AddRange(positions);
            NormalList.Clear();
            NormalList.AddRange(normals);
            Vertex2PositionMap.Clear();
            Vertex2PositionMap.AddRange(vertexToPosition);
            Vertex2NormalMap.Clear();
            Vertex2NormalMap.AddRange(vertexToNormal);

            foreach (EdgeCurve edge in EdgeList)
            {
                for (int i = edge.Points.Count - 1; i > 0; i--)
                {
                    if (edge.Points[i].Equals(edge.Points[i - 1]))
                    {
                        edge.Points.RemoveAt(i);
                    }
                }
            }

            EdgeList.RemoveAll(edge => edge.Points.Count == 0);
        }

        private static int MapIndex(int index, List<Coords3f> source, List<Coords3f> target, Dictionary<int, int> map)
        {
            if (!map.TryGetValue(index, out int mapped))
            {
                mapped = target.Count;
                target.Add(source[index]);
                map.Add(index, mapped);
            }

            return mapped;
        }

        /// <summary>
        /// Joins all faces into the first one, which keeps its pid and colour.
        /// </summary>
        public void MergeFaceIndices()
        {
            if (TriStripFaceList.Count < 2)
            {
                return;
            }

            TriStripFace first = TriStripFaceList[0];
            foreach (TriStripFace face in TriStripFaceList.Skip(1))
            {
                first.StripData.AddRange(face.StripData);
            }

            TriStripFaceList.RemoveRange(1, TriStripFaceList.Count - 1);
        }

        /// <summary>
        /// The faces by pid at this moment; for a repeated pid the first face is kept.
        /// </summary>
        public IReadOnlyDictionary<int, TriStripFace> GetIndexedFaceSnapshot()
        {
            var faces = new Dictionary<int, TriStripFace>();
            foreach (TriStripFace face in TriStripFaceList)
            {
                if (!faces.ContainsKey(face.FacePid))
                {
                    faces.Add(face.FacePid, face);
                }
            }

            return faces;
        }

        /// <summary>
        /// True when any position or normal has a NaN or infinite coordinate.
        /// </summary>
        public bool MeshHasNaN()
        {
            return PositionList.Any(IsBad) || NormalList.Any(IsBad);
        }

        /// <summary>
        /// A copy in which positions closer than <paramref name="tolerance"/> are merged into one,
        /// equal normals are shared, and vertices with the same position and normal become one
        /// vertex. Faces, pids, colours and edges are kept.
        /// </summary>
        public PartMesh WeldVertices(double tolerance)
        {
            var welded = new PartMesh();
            int[] positionMap = WeldPositions(welded.PositionList, tolerance);

            var normalLookup = new Dictionary<(float, float, float), int>();
            var normalMap = new int[NormalList.Count];
            for (int i = 0; i < NormalList.Count; i++)
            {
                Coords3f n = NormalList[i];
                if (!normalLookup.TryGetValue((n.x, n.y, n.z), out int index))
                {
                    index = welded.NormalList.Count;
                    welded.NormalList.Add(n);
                    normalLookup.Add((n.x, n.y, n.z), index);
                }

                normalMap[i] = index;
            }

            var vertexLookup = new Dictionary<(int, int), int>();
            var vertexMap = new int[Vertex2PositionMap.Count];
            for (int v = 0; v < vertexMap.Length; v++)
            {
                var key = (positionMap[Vertex2PositionMap[v]], normalMap[Vertex2NormalMap[v]]);
                if (!vertexLookup.TryGetValue(key, out int index))
                {
                    index = welded.Vertex2PositionMap.Count;
                    welded.Vertex2PositionMap.Add(key.Item1);
                    welded.Vertex2NormalMap.Add(key.Item2);
                    vertexLookup.Add(key, index);
                }

                vertexMap[v] = index;
            }

            foreach (TriStripFace face in TriStripFaceList)
            {
                welded.TriStripFaceList.Add(CopyFace(face, v => vertexMap[v], false));
            }

            foreach (EdgeCurve edge in EdgeList)
            {
                welded.EdgeList.Add(CopyEdge(edge));
            }

            return welded;
        }

        /// <summary>
        /// Reads the "Mesh" child element written by WriteXml into this mesh, replacing its data.
        /// The reader may be on the owning element or one of its attributes; it is left on the
        /// owning element's end tag.
        /// </summary>
        public void ReadXml(XmlReader reader, Version documentVersion)
        {
            Clear();
            reader.MoveToElement();
            if (reader.IsEmptyElement)
            {
                return;
            }

            int depth = reader.Depth;
            while (reader.Read() && reader.Depth > depth)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1 && reader.Name == "Mesh")
                {
                    XElement mesh;
                    using (XmlReader subtree = reader.ReadSubtree())
                    {
                        mesh = XElement.Load(subtree);
                    }

                    ReadMesh(mesh);
                }
            }
        }

        /// <summary>
        /// Writes the mesh as one "Mesh" child element of the element being written.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Mesh");
            writer.WriteAttributeString("v", "1");
            writer.WriteElementString("P", FormatCoords(PositionList));
            writer.WriteElementString("N", FormatCoords(NormalList));
            writer.WriteElementString("VP", string.Join(" ", Vertex2PositionMap));
            writer.WriteElementString("VN", string.Join(" ", Vertex2NormalMap));
            foreach (TriStripFace face in TriStripFaceList)
            {
                writer.WriteStartElement("F");
                writer.WriteAttributeString("pid", face.FacePid.ToString(CultureInfo.InvariantCulture));
                if (face.HasColorAttribute && face.Color != null)
                {
                    writer.WriteAttributeString("color", face.Color.ToString());
                }

                foreach (TriStrip strip in face.StripData)
                {
                    writer.WriteElementString("S", string.Join(" ", strip.vertexList));
                }

                writer.WriteEndElement();
            }

            foreach (EdgeCurve edge in EdgeList)
            {
                writer.WriteStartElement("E");
                writer.WriteAttributeString("pid", edge.EdgePid.ToString(CultureInfo.InvariantCulture));
                writer.WriteString(FormatCoords(edge.Points));
                writer.WriteEndElement();
            }

            writer.WriteFullEndElement();
        }

        internal Vector3d Position(int vertex)
        {
            return ToVector(PositionList[Vertex2PositionMap[vertex]]);
        }

        internal void Clear()
        {
            PositionList.Clear();
            NormalList.Clear();
            Vertex2PositionMap.Clear();
            Vertex2NormalMap.Clear();
            TriStripFaceList.Clear();
            EdgeList.Clear();
        }

        private void ReadMesh(XElement mesh)
        {
            PositionList.AddRange(ParseCoords((string)mesh.Element("P")));
            NormalList.AddRange(ParseCoords((string)mesh.Element("N")));
            Vertex2PositionMap.AddRange(ParseInts((string)mesh.Element("VP")));
            Vertex2NormalMap.AddRange(ParseInts((string)mesh.Element("VN")));
            foreach (XElement faceElement in mesh.Elements("F"))
            {
                string colorText = (string)faceElement.Attribute("color");
                TriStripFace face;
                if (colorText != null)
                {
                    double[] c = Vector3d.ParseDoubles(colorText);
                    face = new TriStripFace(c.Length > 3 ? new Color4f(c[0], c[1], c[2], c[3]) : new Color4f(c[0], c[1], c[2]));
                }
                else
                {
                    face = new TriStripFace();
                }

                face.FacePid = int.Parse((string)faceElement.Attribute("pid"), CultureInfo.InvariantCulture);
                foreach (XElement stripElement in faceElement.Elements("S"))
                {
                    var strip = new TriStrip();
                    strip.vertexList.AddRange(ParseInts(stripElement.Value));
                    face.StripData.Add(strip);
                }

                TriStripFaceList.Add(face);
            }

            foreach (XElement edgeElement in mesh.Elements("E"))
            {
                var edge = new EdgeCurve(int.Parse((string)edgeElement.Attribute("pid"), CultureInfo.InvariantCulture));
                edge.Points.AddRange(ParseCoords(edgeElement.Value));
                EdgeList.Add(edge);
            }
        }

        private void AddTriangle(TriStripFace face, (int position, int normal)[] corners, Dictionary<(int, int), int> vertexLookup)
        {
            int flatNormal = -1;
            var strip = new TriStrip();
            foreach ((int position, int normal) corner in corners)
            {
                int normal = corner.normal;
                if (normal < 0)
                {
                    if (flatNormal < 0)
                    {
                        Vector3d a = ToVector(PositionList[corners[0].position]);
                        Vector3d n = ToVector(PositionList[corners[1].position]).Subtract(a)
                            .Cross(ToVector(PositionList[corners[2].position]).Subtract(a)).NormalizeInPlace();
                        NormalList.Add(new Coords3f(n));
                        flatNormal = NormalList.Count - 1;
                    }

                    normal = flatNormal;
                }

                var key = (corner.position, normal);
                if (!vertexLookup.TryGetValue(key, out int vertex))
                {
                    vertex = Vertex2PositionMap.Count;
                    Vertex2PositionMap.Add(corner.position);
                    Vertex2NormalMap.Add(normal);
                    vertexLookup.Add(key, vertex);
                }

                strip.vertexList.Add(vertex);
            }

            face.StripData.Add(strip);
        }

        private IEnumerable<Coords3f> FacePositions(TriStripFace face)
        {
            return face.StripData.SelectMany(s => s.vertexList).Select(v => PositionList[Vertex2PositionMap[v]]);
        }

        /// <summary>
        /// Fills <paramref name="welded"/> with one position per cluster of positions closer than
        /// the tolerance and returns, for each old position, its new number. The positions are
        /// bucketed in a grid with the tolerance as cell size, so only neighbouring cells are
        /// searched.
        /// </summary>
        private int[] WeldPositions(List<Coords3f> welded, double tolerance)
        {
            var map = new int[PositionList.Count];
            var exact = new Dictionary<(float, float, float), int>();
            var grid = new Dictionary<(long, long, long), List<int>>();
            double toleranceSquared = tolerance * tolerance;
            for (int i = 0; i < PositionList.Count; i++)
            {
                Coords3f p = PositionList[i];
                if (exact.TryGetValue((p.x, p.y, p.z), out int same))
                {
                    map[i] = same;
                    continue;
                }

                int found = -1;
                (long, long, long) cell = (0, 0, 0);
                if (tolerance > 0 && !IsBad(p))
                {
                    cell = ((long)System.Math.Floor(p.x / tolerance), (long)System.Math.Floor(p.y / tolerance), (long)System.Math.Floor(p.z / tolerance));
                    for (long dx = -1; dx <= 1 && found < 0; dx++)
                    for (long dy = -1; dy <= 1 && found < 0; dy++)
                    for (long dz = -1; dz <= 1 && found < 0; dz++)
                    {
                        if (!grid.TryGetValue((cell.Item1 + dx, cell.Item2 + dy, cell.Item3 + dz), out List<int> candidates))
                        {
                            continue;
                        }

                        foreach (int candidate in candidates)
                        {
                            Coords3f q = welded[candidate];
                            double ddx = p.x - q.x, ddy = p.y - q.y, ddz = p.z - q.z;
                            if (ddx * ddx + ddy * ddy + ddz * ddz <= toleranceSquared)
                            {
                                found = candidate;
                                break;
                            }
                        }
                    }
                }

                if (found < 0)
                {
                    found = welded.Count;
                    welded.Add(p);
                    if (tolerance > 0 && !IsBad(p))
                    {
                        if (!grid.TryGetValue(cell, out List<int> bucket))
                        {
                            bucket = new List<int>();
                            grid.Add(cell, bucket);
                        }

                        bucket.Add(found);
                    }
                }

                exact[(p.x, p.y, p.z)] = found;
                map[i] = found;
            }

            return map;
        }

        private static TriStripFace CopyFace(TriStripFace face, Func<int, int> mapVertex, bool reverseWinding)
        {
            var copy = new TriStripFace(face.Color)
            {
                FacePid = face.FacePid,
                HasColorAttribute = face.HasColorAttribute
            };
            foreach (TriStrip strip in face.StripData)
            {
                var newStrip = new TriStrip();
                // Repeating the first vertex shifts every triangle by one place, which flips the
                // winding of all of them; the extra triangle is degenerate and not drawn.
                if (reverseWinding && strip.vertexList.Count > 0)
                {
                    newStrip.vertexList.Add(mapVertex(strip.vertexList[0]));
                }

                newStrip.vertexList.AddRange(strip.vertexList.Select(mapVertex));
                copy.StripData.Add(newStrip);
            }

            return copy;
        }

        private static EdgeCurve CopyEdge(EdgeCurve edge)
        {
            var copy = new EdgeCurve(edge.EdgePid);
            copy.Points.AddRange(edge.Points);
            return copy;
        }

        private static IEnumerable<(int, int)[]> SplitIntoTriangles(PrimitiveType type, List<(int, int)> c)
        {
            switch (type)
            {
                case PrimitiveType.TriangleStrip:
                    for (int i = 0; i + 2 < c.Count; i++)
                    {
                        yield return (i & 1) == 0 ? new[] { c[i], c[i + 1], c[i + 2] } : new[] { c[i + 1], c[i], c[i + 2] };
                    }

                    break;
                case PrimitiveType.TriangleFan:
                case PrimitiveType.Polygon:
                    for (int i = 1; i + 1 < c.Count; i++)
                    {
                        yield return new[] { c[0], c[i], c[i + 1] };
                    }

                    break;
                case PrimitiveType.Quads:
                    for (int i = 0; i + 3 < c.Count; i += 4)
                    {
                        yield return new[] { c[i], c[i + 1], c[i + 2] };
                        yield return new[] { c[i], c[i + 2], c[i + 3] };
                    }

                    break;
                default:
                    for (int i = 0; i + 2 < c.Count; i += 3)
                    {
                        yield return new[] { c[i], c[i + 1], c[i + 2] };
                    }

                    break;
            }
        }

        private static bool IsSurfaceType(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.TRIANGLES:
                case PrimitiveType.Triangle:
                case PrimitiveType.IndividualTriangles:
                case PrimitiveType.TriangleStrip:
                case PrimitiveType.TriangleFan:
                case PrimitiveType.Quads:
                case PrimitiveType.Polygon:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsLineType(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.LINE:
                case PrimitiveType.LINE_STRIP:
                case PrimitiveType.LineSegment:
                case PrimitiveType.LineStrip:
                case PrimitiveType.Lines:
                case PrimitiveType.MultipleLineStrip:
                case PrimitiveType.Polyline:
                case PrimitiveType.SEGMENT:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsBad(Coords3f c)
        {
            return float.IsNaN(c.x) || float.IsNaN(c.y) || float.IsNaN(c.z)
                   || float.IsInfinity(c.x) || float.IsInfinity(c.y) || float.IsInfinity(c.z);
        }

        internal static Vector3d ToVector(Coords3f c)
        {
            return new Vector3d(c.x, c.y, c.z);
        }

        private static string FormatCoords(IEnumerable<Coords3f> coords)
        {
            var text = new StringBuilder();
            foreach (Coords3f c in coords)
            {
                if (text.Length > 0)
                {
                    text.Append(' ');
                }

                text.Append(c.x.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(c.y.ToString("R", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(c.z.ToString("R", CultureInfo.InvariantCulture));
            }

            return text.ToString();
        }

        private static IEnumerable<Coords3f> ParseCoords(string text)
        {
            string[] parts = (text ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 2 < parts.Length; i += 3)
            {
                yield return new Coords3f(
                    float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture),
                    float.Parse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture),
                    float.Parse(parts[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture));
            }
        }

        private static IEnumerable<int> ParseInts(string text)
        {
            return (text ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => int.Parse(t, CultureInfo.InvariantCulture));
        }

        public PartMeshType PartMeshType { get; set; } = PartMeshType.TRI_STRIPS;

        /// <summary>
        /// The mesh as display primitives: one triangle-strip group per face (in the face's
        /// colour) and one line-strip group per edge; the reverse of the constructor from
        /// primitives.
        /// </summary>
        public Primitives ToPrimitives()
        {
            var primitives = new Primitives();
            var positionIndex = new Dictionary<int, int>();
            Func<int, int> vertexOf = meshVertex =>
            {
                int position = meshVertex < Vertex2PositionMap.Count ? Vertex2PositionMap[meshVertex] : meshVertex;
                if (!positionIndex.TryGetValue(position, out int index))
                {
                    index = primitives.AddVertex(PositionList[position]);
                    positionIndex.Add(position, index);
                }
                return index;
            };

            foreach (TriStripFace face in TriStripFaceList)
            {
                var group = new PrimitiveGroup(PrimitiveType.TriangleStrip, face.Color ?? Color4f.DefaultColor);
                foreach (TriStrip strip in face.StripData)
                {
                    primitives.AddVertexIndexList(group, strip.vertexList.Select(vertexOf).ToList());
                }
            }
            foreach (EdgeCurve edge in EdgeList)
            {
                var group = new PrimitiveGroup(PrimitiveType.LineStrip, Color4f.Black);
                primitives.AddVertexIndexList(group, edge.Points.Select(point => primitives.AddVertex(point)).ToList());
            }
            return primitives;
        }
    }
}
