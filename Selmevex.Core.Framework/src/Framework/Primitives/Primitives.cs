using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Xml;
using System.Xml.Linq;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives
{
    /// <summary>
    /// Drawing primitives of an annotation, datum or other displayable: a vertex list, an optional
    /// normal list and groups of index lists over them. It is passed by reference between
    /// application domains; while it is marshalled a sponsor keeps it alive until
    /// UnRegisterSponsor is called. In XML it is one "Prims" element.
    /// </summary>
    [Serializable]
    public class Primitives : MarshalByRefObject, IPrimitives
    {
        private readonly List<ImmutablePrimitiveCoord> vertices = new List<ImmutablePrimitiveCoord>();
        private readonly List<ImmutablePrimitiveCoord> normals = new List<ImmutablePrimitiveCoord>();
        private readonly List<PrimitiveGroup> primitiveGroups = new List<PrimitiveGroup>();

        [NonSerialized]
        private ClientSponsor sponsor;

        public ObjectType ObjectType { get; set; } = ObjectType.Primitive;

        public bool Compressed { get; set; }

        public string PrimitiveSignature { get; set; }

        public Plane3d ReferencePlane { get; set; }

        public bool ShowOnTop { get; set; }

        /// <summary>
        /// True when the primitives keep a constant size on screen around FixedSizeOrigin.
        /// </summary>
        public bool FixedSize { get; private set; }

        public Vector3d FixedSizeOrigin { get; private set; }

        public float FixedSizeScaleFactor { get; private set; } = 1f;

        public int VertexCount => vertices.Count;

        public IList<ImmutablePrimitiveCoord> Vertices => vertices.AsReadOnly();

        public IList<ImmutablePrimitiveCoord> Normals => normals.AsReadOnly();

        public IList<PrimitiveGroup> PrimitiveGroups => primitiveGroups.AsReadOnly();

        public int PrimitiveGroupCount => primitiveGroups.Count;

        public void MakeFixedSize(Vector3d origin, float scaleFactor)
        {
            FixedSize = true;
            FixedSizeOrigin = new Vector3d(origin);
            FixedSizeScaleFactor = scaleFactor;
        }

        /// <summary>
        /// Appends a vertex and returns its number.
        /// </summary>
        public int AddVertex(ImmutablePrimitiveCoord vertex)
        {
            vertices.Add(vertex);
            return vertices.Count - 1;
        }

        public int AddVertex(float x, float y, float z)
        {
            return AddVertex(new ImmutablePrimitiveCoord(x, y, z));
        }

        public int AddVertex(Coords3f vertex)
        {
            return AddVertex(new ImmutablePrimitiveCoord(vertex));
        }

        public int AddVertex(Vector3d vertex)
        {
            return AddVertex((float)vertex.X, (float)vertex.Y, (float)vertex.Z);
        }

        public void ReplaceVertices(IList<Coords3f> newVertices)
        {
            vertices.Clear();
            foreach (Coords3f vertex in newVertices)
            {
                vertices.Add(new ImmutablePrimitiveCoord(vertex));
            }
        }

        /// <summary>
        /// Appends a normal and returns its number.
        /// </summary>
        public int AddNormal(ImmutablePrimitiveCoord normal)
        {
            normals.Add(normal);
            return normals.Count - 1;
        }

        public int AddNormal(Coords3f normal)
        {
            return AddNormal(new ImmutablePrimitiveCoord(normal));
        }

        public void AddPrimitiveGroup(PrimitiveGroup group)
        {
            primitiveGroups.Add(group);
        }

        /// <summary>
        /// Adds an index list to the group (by reference, so it may still be filled), adding the
        /// group first if these primitives do not hold it yet.
        /// </summary>
        public void AddVertexIndexList(PrimitiveGroup group, List<int> indices)
        {
            if (!primitiveGroups.Contains(group))
            {
                primitiveGroups.Add(group);
            }

            group.AddVertexIndexList2(indices);
        }

        /// <summary>
        /// Appends the vertices, normals and groups of <paramref name="other"/> after these,
        /// renumbering the copied index lists. When the other primitives hold normals, the index
        /// lists of their surface groups are (normal, vertex) pairs and both halves are renumbered.
        /// </summary>
        public void AppendPrimitives(IPrimitives other)
        {
            if (other == null || ReferenceEquals(other, this))
            {
                return;
            }

            int vertexOffset = vertices.Count;
            int normalOffset = normals.Count;
            for (int i = 0; i < other.VertexCount; i++)
            {
                vertices.Add(other.GetVertex(i));
            }

            bool otherHasNormals = false;
            if (other is Primitives otherPrimitives && otherPrimitives.normals.Count > 0)
            {
                normals.AddRange(otherPrimitives.normals);
                otherHasNormals = true;
            }

            foreach (PrimitiveGroup group in other.PrimitiveGroups)
            {
                var copy = new PrimitiveGroup(group);
                bool pairs = otherHasNormals && IsSurfaceType(copy.GroupPrimitiveType);
                foreach (List<int> indices in copy.VertexIndexData)
                {
                    for (int i = 0; i < indices.Count; i++)
                    {
                        indices[i] += pairs && i % 2 == 0 ? normalOffset : vertexOffset;
                    }
                }

                primitiveGroups.Add(copy);
            }

            Compressed = false;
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

        /// <summary>
        /// Drops what nothing draws: empty index lists, empty groups and, when there are no normals
        /// (so every index is a vertex number), vertices no group uses, renumbering the rest.
        /// </summary>
        public void Compress()
        {
            foreach (PrimitiveGroup group in primitiveGroups)
            {
                group.VertexIndexData.RemoveAll(indices => indices.Count == 0);
            }

            primitiveGroups.RemoveAll(group => group.VertexIndexData.Count == 0);
            if (normals.Count == 0)
            {
                var newNumbers = new Dictionary<int, int>();
                var used = new List<ImmutablePrimitiveCoord>();
                // A list added to two groups is the same object and is renumbered once.
                foreach (List<int> indices in primitiveGroups.SelectMany(group => group.VertexIndexData).Distinct())
                {
                    for (int i = 0; i < indices.Count; i++)
                    {
                        if (!newNumbers.TryGetValue(indices[i], out int number))
                        {
                            number = used.Count;
                            used.Add(vertices[indices[i]]);
                            newNumbers.Add(indices[i], number);
                        }

                        indices[i] = number;
                    }
                }

                vertices.Clear();
                vertices.AddRange(used);
            }

            Compressed = true;
        }

        public ImmutablePrimitiveCoord GetVertex(int index)
        {
            return vertices[index];
        }

        public BBox GetBBox()
        {
            var box = new BBox();
            foreach (ImmutablePrimitiveCoord vertex in vertices)
            {
                box.Add(vertex.ToPoint3d());
            }

            return box;
        }

        /// <summary>
        /// The centre of the vertices' bounding box, the length of its diagonal, and a vertex on the
        /// primitives: the one with the greatest X (then Y, then Z). Without vertices all three are
        /// zero.
        /// </summary>
        public void GetCentroidLengthPointOn(ref Coords3f centroid, ref float length, ref Coords3f pointOn)
        {
            if (vertices.Count == 0)
            {
                centroid = default(Coords3f);
                pointOn = default(Coords3f);
                length = 0f;
                return;
            }

            BBox box = GetBBox();
            centroid = new Coords3f(box.Center());
            length = (float)box.DiagonalSize;
            ImmutablePrimitiveCoord best = vertices[0];
            foreach (ImmutablePrimitiveCoord v in vertices)
            {
                if (v.X > best.X || (v.X == best.X && (v.Y > best.Y || (v.Y == best.Y && v.Z > best.Z))))
                {
                    best = v;
                }
            }

            pointOn = best.ToCoords3f();
        }

        /// <summary>
        /// A copy with its own lists and groups; the immutable vertices are shared.
        /// </summary>
        public Primitives DeepCopy()
        {
            var copy = new Primitives
            {
                ObjectType = ObjectType,
                Compressed = Compressed,
                PrimitiveSignature = PrimitiveSignature,
                ReferencePlane = ReferencePlane == null ? null : new Plane3d(ReferencePlane),
                ShowOnTop = ShowOnTop
            };
            if (FixedSize)
            {
                copy.MakeFixedSize(FixedSizeOrigin, FixedSizeScaleFactor);
            }

            copy.vertices.AddRange(vertices);
            copy.normals.AddRange(normals);
            copy.primitiveGroups.AddRange(primitiveGroups.Select(g => new PrimitiveGroup(g)));
            return copy;
        }

        /// <summary>
        /// Registers a sponsor with the lease made when these primitives are first marshalled, so
        /// they stay alive while a remote reader works with them.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            var lease = (ILease)base.InitializeLifetimeService();
            if (lease != null && lease.CurrentState == LeaseState.Initial)
            {
                sponsor = new ClientSponsor();
                lease.Register(sponsor);
            }

            return lease;
        }

        /// <summary>
        /// Drops the sponsor, so the lease may lapse once the reader has copied what it needs.
        /// </summary>
        public void UnRegisterSponsor()
        {
            if (sponsor == null)
            {
                return;
            }

            var lease = GetLifetimeService() as ILease;
            lease?.Unregister(sponsor);
            sponsor.Close();
            sponsor = null;
        }

        /// <summary>
        /// Reads the "Prims" child element written by WriteXml, replacing the current content. The
        /// reader may be on the owning element or one of its attributes; it is left on the end of
        /// the "Prims" element, so the owner's next child is its next sibling.
        /// </summary>
        public void ReadXml(XmlReader reader)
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
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1 && reader.Name == "Prims")
                {
                    XElement element;
                    using (XmlReader subtree = reader.ReadSubtree())
                    {
                        element = XElement.Load(subtree);
                    }

                    Read(element);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes these primitives as one "Prims" child element of the element being written.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Prims");
            writer.WriteAttributeString("type", ObjectType.ToString());
            writer.WriteAttributeString("compressed", Compressed ? "true" : "false");
            writer.WriteAttributeString("showOnTop", ShowOnTop ? "true" : "false");
            if (PrimitiveSignature != null)
            {
                writer.WriteAttributeString("signature", PrimitiveSignature);
            }

            if (ReferencePlane != null)
            {
                writer.WriteAttributeString("referencePlane", ReferencePlane.ToString());
            }

            if (FixedSize)
            {
                writer.WriteAttributeString("fixedSize", FixedSizeOrigin + " " + FixedSizeScaleFactor.ToString("R", CultureInfo.InvariantCulture));
            }

            writer.WriteElementString("V", FormatCoords(vertices));
            writer.WriteElementString("N", FormatCoords(normals));
            foreach (PrimitiveGroup group in primitiveGroups)
            {
                writer.WriteStartElement("G");
                writer.WriteAttributeString("type", group.GroupPrimitiveType.ToString());
                if (group.Color != null)
                {
                    writer.WriteAttributeString("color", group.Color.ToString());
                }

                writer.WriteAttributeString("groupType", group.GroupType.ToString());
                writer.WriteAttributeString("id", group.GroupId.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("width", group.LineWidth.ToString("R", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("font", group.LineFont.ToString());
                foreach (List<int> indices in group.VertexIndexData)
                {
                    writer.WriteElementString("I", string.Join(" ", indices));
                }

                writer.WriteEndElement();
            }

            writer.WriteFullEndElement();
        }

        private void Clear()
        {
            vertices.Clear();
            normals.Clear();
            primitiveGroups.Clear();
            ObjectType = ObjectType.Primitive;
            Compressed = false;
            PrimitiveSignature = null;
            ReferencePlane = null;
            ShowOnTop = false;
            FixedSize = false;
            FixedSizeOrigin = null;
            FixedSizeScaleFactor = 1f;
        }

        private void Read(XElement element)
        {
            ObjectType = (ObjectType)Enum.Parse(typeof(ObjectType), (string)element.Attribute("type"));
            Compressed = (bool?)element.Attribute("compressed") ?? false;
            ShowOnTop = (bool?)element.Attribute("showOnTop") ?? false;
            PrimitiveSignature = (string)element.Attribute("signature");
            string plane = (string)element.Attribute("referencePlane");
            if (plane != null)
            {
                ReferencePlane = new Plane3d();
                ReferencePlane.FromString(plane);
            }

            double[] fixedSize = Vector3d.ParseDoubles((string)element.Attribute("fixedSize"));
            if (fixedSize.Length == 4)
            {
                MakeFixedSize(new Vector3d(fixedSize[0], fixedSize[1], fixedSize[2]), (float)fixedSize[3]);
            }

            vertices.AddRange(ParseCoords((string)element.Element("V")));
            normals.AddRange(ParseCoords((string)element.Element("N")));
            foreach (XElement groupElement in element.Elements("G"))
            {
                double[] c = Vector3d.ParseDoubles((string)groupElement.Attribute("color"));
                Color4f color = c.Length == 4 ? new Color4f(c[0], c[1], c[2], c[3])
                    : c.Length == 3 ? new Color4f(c[0], c[1], c[2])
                    : null;
                var group = new PrimitiveGroup(
                    (PrimitiveType)Enum.Parse(typeof(PrimitiveType), (string)groupElement.Attribute("type")),
                    color,
                    (GroupType)Enum.Parse(typeof(GroupType), (string)groupElement.Attribute("groupType")),
                    int.Parse((string)groupElement.Attribute("id"), CultureInfo.InvariantCulture),
                    float.Parse((string)groupElement.Attribute("width"), NumberStyles.Float, CultureInfo.InvariantCulture),
                    (LineFont)Enum.Parse(typeof(LineFont), (string)groupElement.Attribute("font")));
                foreach (XElement indices in groupElement.Elements("I"))
                {
                    group.AddVertexIndexList2(indices.Value
                        .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => int.Parse(t, CultureInfo.InvariantCulture))
                        .ToList());
                }

                primitiveGroups.Add(group);
            }
        }

        private static string FormatCoords(IEnumerable<ImmutablePrimitiveCoord> coords)
        {
            return string.Join(" ", coords.Select(c =>
                c.X.ToString("R", CultureInfo.InvariantCulture) + " " +
                c.Y.ToString("R", CultureInfo.InvariantCulture) + " " +
                c.Z.ToString("R", CultureInfo.InvariantCulture)));
        }

        private static IEnumerable<ImmutablePrimitiveCoord> ParseCoords(string text)
        {
            string[] parts = (text ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 2 < parts.Length; i += 3)
            {
                yield return new ImmutablePrimitiveCoord(
                    float.Parse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture),
                    float.Parse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture),
                    float.Parse(parts[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture));
            }
        }

        public PrimitiveGroup NewOrReusePrimitiveGroup(PrimitiveType primitiveType, Color4f color)
        {
            return NewOrReusePrimitiveGroup(primitiveType, color, LineFont.Continuous, 1f);
        }

        /// <summary>
        /// The default-type group with the same kind, colour, font and width, or a new one added
        /// to these primitives.
        /// </summary>
        public PrimitiveGroup NewOrReusePrimitiveGroup(PrimitiveType primitiveType, Color4f color, LineFont lineFont, float lineWidth)
        {
            PrimitiveGroup group = primitiveGroups.FirstOrDefault(g => g.GroupPrimitiveType == primitiveType
                && g.GroupType == GroupType.Default && g.LineFont == lineFont && g.LineWidth == lineWidth
                && (g.Color == null ? color == null : color != null && g.Color.Equals(color)));
            if (group == null)
            {
                group = new PrimitiveGroup(primitiveType, color, GroupType.Default, 0, lineWidth, lineFont);
                primitiveGroups.Add(group);
            }
            return group;
        }
    }
}
