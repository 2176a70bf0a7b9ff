/*
 * Builds a COLLADA document in memory from one CAD product and saves it, or reloads such a file
 * and checks it. WriteToFile resets the per-export state (scale, node counter, colour list,
 * written geometries) and calls BuildDocument. BuildDocument first writes the geometry of every
 * collected part, then walks the structure again to build the scene nodes. The second pass can
 * bind only geometries the first pass recorded in partGeometries, so the passes must run in that
 * order. The effect and material libraries are built last, from the colours the geometry pass
 * registered. TestLoadFromFile shares no state with the export and relies on CheckMesh and
 * ParseNumbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Writes one CAD product as a COLLADA 1.4.1 document: one geometry per tessellated part
    /// (positions, normals and per-colour triangles or triangle strips), one material per colour,
    /// and a visual scene whose nodes follow the product structure with each instance's matrix.
    /// Coordinates are converted from meters to the options' length unit. One instance must not
    /// run two exports at once.
    /// </summary>
    public class CColladaExport
    {
        /// <summary>
        /// The COLLADA 1.4 schema namespace.
        /// </summary>
        public const string ColladaNamespace = "http://www.collada.org/2005/11/COLLADASchema";

        /// <summary>
        /// WriteToFile returns this message with Success still true: the file is written but holds
        /// no geometry.
        /// </summary>
        private const string NoTessellationMessage = "The file was exported but contains no tessellation data.\r\nPlease modify the recipe to import the data as Tessellated BREP rather than BREP or apply a simplify action.";

        /// <summary>
        /// Every element name is built with this namespace, so TestLoadFromFile only matches
        /// elements in it.
        /// </summary>
        private static readonly XNamespace Ns = ColladaNamespace;

        /// <summary>
        /// Null is replaced in the constructor, so the other methods call it without checks.
        /// </summary>
        private readonly ProgressTracker progressTracker;
        private ColladaExportOptions exportOptions = new ColladaExportOptions();
        /// <summary>
        /// Factor from meters to the desired unit, set at the start of each WriteToFile. It scales
        /// positions and matrix translations, never normals.
        /// </summary>
        private double scale;
        /// <summary>
        /// Source of unique node ids within one document (node-1, node-2, ...); WriteToFile resets
        /// it to zero.
        /// </summary>
        private int nodeCounter;
        /// <summary>
        /// Distinct colours in the order they are first met. A colour's position in this list is
        /// its material and effect number.
        /// </summary>
        private readonly List<Color4f> materialColors = new List<Color4f>();
        /// <summary>
        /// Filled by BuildGeometry and read by BuildNode, keyed by part Id. A part with no entry
        /// gets a node with no instance_geometry.
        /// </summary>
        private readonly Dictionary<int, PartGeometry> partGeometries = new Dictionary<int, PartGeometry>();

        /// <summary>
        /// What the scene needs of a written part geometry: its id and the materials it binds.
        /// </summary>
        private sealed class PartGeometry
        {
            /// <summary>
            /// For example "geometry-42" for the part with Id 42.
            /// </summary>
            public string Id;
            /// <summary>
            /// One entry per primitive element, in the same order, so bind_material names exactly
            /// the materials those primitives use.
            /// </summary>
            public readonly List<int> MaterialIndices = new List<int>();
        }

        public CColladaExport(ProgressTracker progressTracker)
        {
            // Falling back to a fresh tracker lets BuildDocument report progress without null
            // checks.
            this.progressTracker = progressTracker ?? new ProgressTracker();
        }

        public void SetExportOptions(ColladaExportOptions options)
        {
            // Null restores the default options instead of keeping the previous ones.
            exportOptions = options ?? new ColladaExportOptions();
        }

        /// <summary>
        /// Writes the document to the file. Success with a warning message when no part had a
        /// mesh; failure with the reason when the file cannot be written.
        /// </summary>
        public IOutputArgs WriteToFile(ICadDocument cadDocument, string fileName)
        {
            IOutputArgs outputArgs = new CoreOutputArgs();
            try
            {
                // With a factor of 1000, for example, a position x of 0.25 is written as 250.
                scale = MeasuresAndUnits.ConversionFactor(ELengthUnit.Meters, exportOptions.DesiredLengthUnit);
                // The instance can be reused. Without this reset, colours and geometries from an
                // earlier export would end up in this document's ids and bindings.
                nodeCounter = 0;
                materialColors.Clear();
                partGeometries.Clear();

                XDocument document = BuildDocument(cadDocument);
                // UTF8Encoding(false) writes no byte-order mark.
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using (XmlWriter writer = XmlWriter.Create(fileName, settings))
                {
                    document.Save(writer);
                }

                outputArgs.Success = true;
                // Only geometries actually written are counted; parts without a mesh or triangles
                // have no entry.
                if (partGeometries.Count == 0)
                {
                    outputArgs.ErrorMessage = NoTessellationMessage;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException || e is XmlException)
            {
                // Only the listed exception types become a failure result; any other exception
                // passes to the caller.
                outputArgs.Success = false;
                outputArgs.ErrorMessage = "Cannot write Collada file " + fileName + ": " + e.Message;
            }
            return outputArgs;
        }

        /// <summary>
        /// Reads a .dae file back and checks it: a COLLADA root, array counts that match their
        /// values, triangle indices inside their sources, and scene references that resolve. On
        /// success the message gives the geometry, node and triangle counts.
        /// </summary>
        public IOutputArgs TestLoadFromFile(string fileName)
        {
            IOutputArgs outputArgs = new CoreOutputArgs();
            try
            {
                // Load failures such as malformed XML or a missing file are turned into a failure
                // result by the catch below.
                XDocument document = XDocument.Load(fileName);
                XElement root = document.Root;
                // The comparison includes the namespace, so a COLLADA root in any other namespace
                // is rejected.
                if (root == null || root.Name != Ns + "COLLADA")
                {
                    outputArgs.ErrorMessage = fileName + " is not a COLLADA document.";
                    return outputArgs;
                }

                // Ids come from the whole document, not from one library. A reference resolves if
                // any element carries that id, and duplicate ids collapse in the set.
                var ids = new HashSet<string>(root.Descendants().Select(e => (string)e.Attribute("id")).Where(id => id != null));
                int triangleCount = 0;
                foreach (XElement mesh in root.Descendants(Ns + "mesh"))
                {
                    // triangleCount accumulates across all meshes through ref; the first problem
                    // stops the check.
                    string problem = CheckMesh(mesh, ref triangleCount);
                    if (problem != null)
                    {
                        outputArgs.ErrorMessage = problem;
                        return outputArgs;
                    }
                }

                foreach (XElement reference in root.Descendants().Where(e => e.Name == Ns + "instance_geometry" || e.Name == Ns + "instance_visual_scene"))
                {
                    // A missing url becomes empty, fails the '#' test and is reported as
                    // unresolved.
                    string url = (string)reference.Attribute("url") ?? string.Empty;
                    // Only local fragment references of the form "#id" can pass; external URLs are
                    // reported.
                    if (!url.StartsWith("#", StringComparison.Ordinal) || !ids.Contains(url.Substring(1)))
                    {
                        outputArgs.ErrorMessage = "Unresolved reference '" + url + "'.";
                        return outputArgs;
                    }
                }

                foreach (XElement material in root.Descendants(Ns + "instance_material"))
                {
                    // Material targets follow the same '#id' rule as the references above.
                    string target = (string)material.Attribute("target") ?? string.Empty;
                    if (!target.StartsWith("#", StringComparison.Ordinal) || !ids.Contains(target.Substring(1)))
                    {
                        outputArgs.ErrorMessage = "Unresolved material '" + target + "'.";
                        return outputArgs;
                    }
                }

                outputArgs.Success = true;
                // On success ErrorMessage carries a summary such as "3 geometries, 5 nodes, 120
                // triangles".
                outputArgs.ErrorMessage = string.Format(CultureInfo.InvariantCulture, "{0} geometries, {1} nodes, {2} triangles",
                    root.Descendants(Ns + "geometry").Count(), root.Descendants(Ns + "node").Count(), triangleCount);
            }
            catch (Exception e) when (e is IOException || e is XmlException || e is UnauthorizedAccessException || e is FormatException)
            {
                // FormatException arrives here from ParseNumbers and from integer casts of
                // attribute text.
                outputArgs.Success = false;
                outputArgs.ErrorMessage = "Cannot read Collada file " + fileName + ": " + e.Message;
            }
            return outputArgs;
        }

        private XDocument BuildDocument(ICadDocument cadDocument)
        {
            // RootComponentForExport may be null; the document then has no geometries and an empty
            // scene.
            ICadProduct product = cadDocument.GetProduct();
            ICadDagComponent root = product.RootComponentForExport;
            // ToList runs the lazy walk once and gives the count for the progress tracker.
            List<ICadPart> parts = root == null ? new List<ICadPart>() : CollectParts(root).ToList();

            // One step per part plus one for the whole scene.
            progressTracker.Init(parts.Count + 1);
            progressTracker.SetStatus("Writing Collada geometry");
            var geometries = new XElement(Ns + "library_geometries");
            foreach (ICadPart part in parts)
            {
                XElement geometry = BuildGeometry(part);
                // A part without triangles gets no geometry, but the scene pass still gives it a
                // node.
                if (geometry != null)
                {
                    geometries.Add(geometry);
                }
                progressTracker.FinishedItem();
            }

            progressTracker.SetStatus("Writing Collada scene");
            var scene = new XElement(Ns + "visual_scene", new XAttribute("id", "scene"), new XAttribute("name", "scene"));
            if (root != null)
            {
                // The starting occurrence lets BuildNode reach default view placements for the
                // children.
                ICadComponentOccurrence rootOccurrence = FindRootOccurrence(product, root);
                // If the fresh Matrix4x4 is an identity matrix, the root node gets no matrix
                // element.
                scene.Add(BuildNode(root, PublishedName(root), new Matrix4x4(), rootOccurrence));
            }
            progressTracker.FinishedItem();

            // The elements are added in schema order. BuildEffects and BuildMaterials run here,
            // after the geometry pass, so materialColors already holds every colour a primitive
            // names.
            var collada = new XElement(Ns + "COLLADA", new XAttribute("version", "1.4.1"),
                BuildAsset(),
                BuildEffects(),
                BuildMaterials(),
                geometries,
                new XElement(Ns + "library_visual_scenes", scene),
                new XElement(Ns + "scene", new XElement(Ns + "instance_visual_scene", new XAttribute("url", "#scene"))));
            return new XDocument(new XDeclaration("1.0", "utf-8", null), collada);
        }

        private XElement BuildAsset()
        {
            // UTC with a trailing Z in invariant culture, so the text does not depend on the
            // machine's locale.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            ELengthUnit unit = exportOptions.DesiredLengthUnit;
            // The unit element gives the lower-cased unit name and how many meters one unit is.
            return new XElement(Ns + "asset",
                new XElement(Ns + "contributor",
                    new XElement(Ns + "author", Environment.UserName),
                    new XElement(Ns + "authoring_tool", "Selmevex CORE")),
                new XElement(Ns + "created", now),
                new XElement(Ns + "modified", now),
                new XElement(Ns + "unit",
                    new XAttribute("name", unit.ToString().ToLowerInvariant()),
                    new XAttribute("meter", Format(MeasuresAndUnits.MetersPerUnit(unit)))),
                // A copy turned about X has its Y axis moved onto Z.
                new XElement(Ns + "up_axis", exportOptions.Rotate90AboutX ? "Z_UP" : "Y_UP"));
        }

        /// <summary>
        /// The parts under the component, each once, in the order the structure meets them.
        /// </summary>
        private static IEnumerable<ICadPart> CollectParts(ICadDagComponent root)
        {
            // Each component Id is taken once. A part referenced by several instances is written
            // once, and a component reached again is not walked twice.
            var seen = new HashSet<int>();
            var stack = new Stack<ICadDagComponent>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                ICadDagComponent component = stack.Pop();
                if (!seen.Add(component.Id))
                {
                    continue;
                }
                if (component is ICadPart part)
                {
                    // Nothing runs until the caller enumerates; BuildDocument does that once with
                    // ToList.
                    yield return part;
                }
                else if (component is ICadAssembly assembly)
                {
                    // Pushing in reverse pops in the original order. For instances [A, B, C], C,
                    // B, A are pushed and A is visited first, giving a depth-first walk in
                    // structure order.
                    foreach (ICadInstance instance in assembly.Instances.Where(i => !i.IsDeleted && i.ReferencedEntity != null).Reverse())
                    {
                        stack.Push(instance.ReferencedEntity);
                    }
                }
            }
        }

        /// <summary>
        /// The geometry of a part: shared positions and normals, and one triangles (or tristrips)
        /// element per face colour. Null for a part without a mesh or without triangles.
        /// </summary>
        private XElement BuildGeometry(ICadPart part)
        {
            // The null-conditional call turns a part without a sharable mesh into null.
            PartMesh mesh = part.GetSharableMesh()?.GetMesh();
            if (mesh == null || mesh.Vertex2PositionMap.Count == 0)
            {
                return null;
            }

            string id = "geometry-" + part.Id.ToString(CultureInfo.InvariantCulture);
            var primitives = new List<XElement>();
            var materials = new List<int>();
            // Faces are grouped by material index. Computing the key registers each colour, even
            // one whose group later yields no primitive; that colour still gets a material.
            foreach (var group in mesh.TriStripFaceList.GroupBy(face => MaterialIndex(FaceColor(face, part))))
            {
                // Strips are written as stored, or unrolled into a plain triangle list.
                XElement primitive = exportOptions.CreateTriangleStrips
                    ? BuildTriStrips(id, group.Key, mesh, group)
                    : BuildTriangles(id, group.Key, mesh, group);
                if (primitive != null)
                {
                    primitives.Add(primitive);
                    materials.Add(group.Key);
                }
            }
            if (primitives.Count == 0)
            {
                return null;
            }

            // The geometry is recorded only once it has primitives, so BuildNode binds only
            // geometries that are present in the document.
            partGeometries[part.Id] = new PartGeometry { Id = id };
            partGeometries[part.Id].MaterialIndices.AddRange(materials);

            // Normals get factor 1.0 because they are directions, not lengths. Primitives reach
            // positions through the vertices element, which is the form the VERTEX input expects.
            var meshElement = new XElement(Ns + "mesh",
                BuildSource(id + "-positions", mesh.PositionList, scale),
                BuildSource(id + "-normals", mesh.NormalList, 1.0),
                new XElement(Ns + "vertices", new XAttribute("id", id + "-vertices"),
                    new XElement(Ns + "input", new XAttribute("semantic", "POSITION"), new XAttribute("source", "#" + id + "-positions"))));
            meshElement.Add(primitives);
            // The name is empty when names are concealed or missing.
            return new XElement(Ns + "geometry", new XAttribute("id", id), new XAttribute("name", PublishedName(part)), meshElement);
        }

        private static XElement BuildSource(string id, List<Coords3f> coords, double factor)
        {
            var values = new StringBuilder();
            foreach (Coords3f c in coords)
            {
                if (values.Length > 0)
                {
                    values.Append(' ');
                }
                // Casting to float before the "R" format keeps each number at float precision and
                // shorter in the text.
                values.Append(Format((float)(c.x * factor))).Append(' ').Append(Format((float)(c.y * factor))).Append(' ').Append(Format((float)(c.z * factor)));
            }

            // float_array counts single floats and the accessor counts points: 100 points give 300
            // and 100.
            string count = (coords.Count * 3).ToString(CultureInfo.InvariantCulture);
            return new XElement(Ns + "source", new XAttribute("id", id),
                new XElement(Ns + "float_array", new XAttribute("id", id + "-array"), new XAttribute("count", count), values.ToString()),
                new XElement(Ns + "technique_common",
                    new XElement(Ns + "accessor", new XAttribute("source", "#" + id + "-array"),
                        new XAttribute("count", coords.Count.ToString(CultureInfo.InvariantCulture)), new XAttribute("stride", "3"),
                        new XElement(Ns + "param", new XAttribute("name", "X"), new XAttribute("type", "float")),
                        new XElement(Ns + "param", new XAttribute("name", "Y"), new XAttribute("type", "float")),
                        new XElement(Ns + "param", new XAttribute("name", "Z"), new XAttribute("type", "float")))));
        }

        /// <summary>
        /// The drawn triangles of the faces as (position, normal) index pairs. Strip triangles
        /// alternate their winding; triangles that repeat a vertex only join strips and are left
        /// out.
        /// </summary>
        private static XElement BuildTriangles(string geometryId, int material, PartMesh mesh, IEnumerable<TriStripFace> faces)
        {
            var indices = new StringBuilder();
            int count = 0;
            foreach (TriStrip strip in faces.SelectMany(face => face.StripData))
            {
                List<int> v = strip.vertexList;
                // A strip of n vertices holds n - 2 triangles. For 5 vertices i runs 0, 1, 2.
                for (int i = 0; i + 2 < v.Count; i++)
                {
                    int a = v[i], b = v[i + 1], c = v[i + 2];
                    // A triangle that repeats a vertex has no area; such triangles only link
                    // strips together.
                    if (a == b || b == c || a == c)
                    {
                        continue;
                    }
                    // Odd triangles swap their first two vertices to keep the winding. Strip
                    // 0,1,2,3 gives (0,1,2) and then (2,1,3).
                    if ((i & 1) == 1)
                    {
                        int swap = a;
                        a = b;
                        b = swap;
                    }
                    AppendVertex(indices, mesh, a);
                    AppendVertex(indices, mesh, b);
                    AppendVertex(indices, mesh, c);
                    count++;
                }
            }
            // Null makes BuildGeometry skip this group, so the group adds neither a primitive nor
            // a material index.
            if (count == 0)
            {
                return null;
            }

            // For triangles the count attribute is the number of triangles.
            XElement triangles = PrimitiveElement("triangles", geometryId, material, count);
            triangles.Add(new XElement(Ns + "p", indices.ToString()));
            return triangles;
        }

        /// <summary>
        /// The faces' strips as they are, one p element per strip of at least three vertices.
        /// </summary>
        private static XElement BuildTriStrips(string geometryId, int material, PartMesh mesh, IEnumerable<TriStripFace> faces)
        {
            var strips = new List<XElement>();
            // A strip with fewer than three vertices draws nothing and is dropped.
            foreach (TriStrip strip in faces.SelectMany(face => face.StripData).Where(s => s.vertexList.Count >= 3))
            {
                var indices = new StringBuilder();
                foreach (int vertex in strip.vertexList)
                {
                    AppendVertex(indices, mesh, vertex);
                }
                strips.Add(new XElement(Ns + "p", indices.ToString()));
            }
            if (strips.Count == 0)
            {
                return null;
            }

            // For tristrips the count attribute is the number of strips, one per p element.
            XElement tristrips = PrimitiveElement("tristrips", geometryId, material, strips.Count);
            tristrips.Add(strips);
            return tristrips;
        }

        private static XElement PrimitiveElement(string kind, string geometryId, int material, int count)
        {
            // With VERTEX at offset 0 and NORMAL at offset 1, each vertex takes two indices, in
            // the order AppendVertex writes them.
            return new XElement(Ns + kind,
                new XAttribute("material", MaterialId(material)),
                new XAttribute("count", count.ToString(CultureInfo.InvariantCulture)),
                new XElement(Ns + "input", new XAttribute("semantic", "VERTEX"), new XAttribute("source", "#" + geometryId + "-vertices"), new XAttribute("offset", "0")),
                new XElement(Ns + "input", new XAttribute("semantic", "NORMAL"), new XAttribute("source", "#" + geometryId + "-normals"), new XAttribute("offset", "1")));
        }

        private static void AppendVertex(StringBuilder indices, PartMesh mesh, int vertex)
        {
            if (indices.Length > 0)
            {
                indices.Append(' ');
            }
            // Mesh vertex numbers are mapped to indices in the position and normal sources. If
            // vertex 7 maps to position 3 and normal 5, "3 5" is written.
            indices.Append(mesh.Vertex2PositionMap[vertex].ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(mesh.Vertex2NormalMap[vertex].ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A node for the component placed by the matrix: the part's geometry, or one child node per
        /// instance of the assembly. With HideEmptyAssemblies, instances of assemblies that hold no
        /// part are left out.
        /// </summary>
        private XElement BuildNode(ICadDagComponent component, string name, Matrix4x4 transform, ICadComponentOccurrence occurrence)
        {
            // Pre-increment gives node-1 to the root. A part placed twice gets two nodes with
            // different ids that share one geometry.
            var node = new XElement(Ns + "node",
                new XAttribute("id", "node-" + (++nodeCounter).ToString(CultureInfo.InvariantCulture)),
                new XAttribute("name", name));
            // An identity placement is omitted, since nodes without a matrix are untransformed.
            if (!transform.IsIdentity())
            {
                node.Add(new XElement(Ns + "matrix", new XAttribute("sid", "transform"), FormatMatrix(transform)));
            }

            if (component is ICadPart part)
            {
                // A part whose geometry was not written keeps its node, but that node has no
                // instance_geometry.
                if (partGeometries.TryGetValue(part.Id, out PartGeometry geometry))
                {
                    // The symbol equals the material id because PrimitiveElement writes that id as
                    // each primitive's material symbol.
                    node.Add(new XElement(Ns + "instance_geometry", new XAttribute("url", "#" + geometry.Id),
                        new XElement(Ns + "bind_material",
                            new XElement(Ns + "technique_common",
                                geometry.MaterialIndices.Select(m => new XElement(Ns + "instance_material",
                                    new XAttribute("symbol", MaterialId(m)), new XAttribute("target", "#" + MaterialId(m))))))));
                }
            }
            else if (component is ICadAssembly assembly)
            {
                foreach (ICadInstance instance in assembly.Instances.Where(i => !i.IsDeleted && i.ReferencedEntity != null))
                {
                    // HoldsAPart counts a part even if it has no mesh, so only subtrees with no
                    // part at all are hidden.
                    if (exportOptions.HideEmptyAssemblies && !HoldsAPart(instance.ReferencedEntity))
                    {
                        continue;
                    }
                    // Null when the parent has no assembly occurrence or no node for this
                    // instance; the instance's own transform is then used.
                    ICadComponentOccurrence childOccurrence = FindChildOccurrence(occurrence, instance);
                    // Default view placements are used only when the option is set and an
                    // occurrence was found.
                    Matrix4x4 childTransform = exportOptions.UseDefaultViewPlacements && childOccurrence != null
                        ? childOccurrence.GetDisplacedTransformInDefaultView()
                        : instance.Transform;
                    // A null transform falls back to a fresh matrix, so FormatMatrix never gets
                    // null.
                    node.Add(BuildNode(instance.ReferencedEntity, PublishedName(instance), childTransform ?? new Matrix4x4(), childOccurrence));
                }
            }
            return node;
        }

        /// <summary>
        /// True for a part, and for an assembly with a part somewhere below a live instance.
        /// </summary>
        private static bool HoldsAPart(ICadDagComponent component)
        {
            // Recurses through live instances and stops at the first part it finds.
            return component is ICadPart
                || (component is ICadAssembly assembly
                    && assembly.Instances.Any(i => !i.IsDeleted && i.ReferencedEntity != null && HoldsAPart(i.ReferencedEntity)));
        }

        /// <summary>
        /// The occurrence the export starts at: the root occurrence when the root assembly is
        /// exported, otherwise the first live occurrence of the component. Null when the
        /// occurrence tree has not been built.
        /// </summary>
        private static ICadComponentOccurrence FindRootOccurrence(ICadProduct product, ICadDagComponent root)
        {
            // The root assembly is matched by Id; only then does the product's root occurrence
            // apply.
            if (product.RootAssembly != null && product.RootAssembly.Id == root.Id)
            {
                return product.RootOccurrence;
            }
            // Returns null when every occurrence is deleted or none exists.
            return root.Occurrences.FirstOrDefault(o => !o.IsDeleted);
        }

        private static ICadComponentOccurrence FindChildOccurrence(ICadComponentOccurrence parent, ICadInstance instance)
        {
            // Only an assembly occurrence has child nodes to search.
            if (!(parent is ICadAssemblyOccurrence assemblyOccurrence))
            {
                return null;
            }
            // The child is matched by instance Id; the first matching node is used.
            return assemblyOccurrence.Nodes.FirstOrDefault(node => node.Instance != null && node.Instance.Id == instance.Id);
        }

        private XElement BuildEffects()
        {
            var effects = new XElement(Ns + "library_effects");
            for (int i = 0; i < materialColors.Count; i++)
            {
                Color4f color = materialColors[i];
                // The diffuse colour carries all four channels, alpha included.
                var phong = new XElement(Ns + "phong",
                    new XElement(Ns + "diffuse", new XElement(Ns + "color", new XAttribute("sid", "diffuse"),
                        string.Join(" ", Format(color.R), Format(color.G), Format(color.B), Format(color.A)))));
                // Transparency is written only for colours below full opacity.
                if (color.A < 1f)
                {
                    phong.Add(new XElement(Ns + "transparency", new XElement(Ns + "float", Format(color.A))));
                }
                effects.Add(new XElement(Ns + "effect", new XAttribute("id", EffectId(i)),
                    new XElement(Ns + "profile_COMMON",
                        new XElement(Ns + "technique", new XAttribute("sid", "common"), phong))));
            }
            return effects;
        }

        private XElement BuildMaterials()
        {
            var materials = new XElement(Ns + "library_materials");
            for (int i = 0; i < materialColors.Count; i++)
            {
                // Material i instances effect i, so material-2 uses effect-2 and its colour.
                materials.Add(new XElement(Ns + "material", new XAttribute("id", MaterialId(i)), new XAttribute("name", MaterialId(i)),
                    new XElement(Ns + "instance_effect", new XAttribute("url", "#" + EffectId(i)))));
            }
            return materials;
        }

        /// <summary>
        /// The face's own colour, else the part's; light gray for every face when colours are
        /// concealed.
        /// </summary>
        private Color4f FaceColor(TriStripFace face, ICadPart part)
        {
            // With colours concealed, every face maps to a single material.
            if (exportOptions.ConcealColors)
            {
                return Color4f.DefaultColor;
            }
            // A face's own colour is used only when the flag is set and a value is present.
            if (face.HasColorAttribute && face.Color != null)
            {
                return face.Color;
            }
            return part.DefaultColor ?? Color4f.DefaultColor;
        }

        private int MaterialIndex(Color4f color)
        {
            // IndexOf relies on Color4f's equality. Numbering is first-come, so the first colour
            // met becomes material-0.
            int index = materialColors.IndexOf(color);
            if (index < 0)
            {
                materialColors.Add(color);
                index = materialColors.Count - 1;
            }
            return index;
        }

        private string PublishedName(ICadDagBase entity)
        {
            // Concealing names empties every name, and a null name is also written as empty.
            return exportOptions.ConcealNames ? string.Empty : entity.PublishedName ?? string.Empty;
        }

        private static string MaterialId(int index)
        {
            return "material-" + index.ToString(CultureInfo.InvariantCulture);
        }

        private static string EffectId(int index)
        {
            return "effect-" + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// COLLADA matrices are written row by row for column vectors, so the document's
        /// row-vector matrix is written transposed; the translation is converted to the unit.
        /// </summary>
        private string FormatMatrix(Matrix4x4 m)
        {
            // M41 to M43 hold the translation in the row-vector form and become the last column
            // here. Only they are scaled: with factor 1000, a 0.1 m shift along X is written as
            // the fourth value, 100.
            double[] values =
            {
                m.M11, m.M21, m.M31, m.M41 * scale,
                m.M12, m.M22, m.M32, m.M42 * scale,
                m.M13, m.M23, m.M33, m.M43 * scale,
                m.M14, m.M24, m.M34, m.M44
            };
            return string.Join(" ", values.Select(Format));
        }

        private static string Format(double value)
        {
            // Round-trip text in invariant culture, so the decimal separator is a dot whatever the
            // locale.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string Format(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts the triangles of a mesh's primitives and checks their arrays and indices.
        /// Returns the first problem found, or null.
        /// </summary>
        private static string CheckMesh(XElement mesh, ref int triangleCount)
        {
            // Maps "#id" to the accessor's element count; this is the bound for indices into that
            // source.
            var sourceSizes = new Dictionary<string, int>();
            foreach (XElement source in mesh.Elements(Ns + "source"))
            {
                XElement array = source.Element(Ns + "float_array");
                XElement accessor = source.Descendants(Ns + "accessor").FirstOrDefault();
                if (array == null || accessor == null)
                {
                    return "Source '" + (string)source.Attribute("id") + "' has no float_array or accessor.";
                }
                // The cast parses the attribute text; a non-numeric count raises FormatException.
                int declared = (int)array.Attribute("count");
                // Compares the declared count with the number of values actually present.
                int actual = ParseNumbers(array.Value).Length;
                if (declared != actual)
                {
                    return string.Format(CultureInfo.InvariantCulture, "Array '{0}' declares {1} values but holds {2}.", (string)array.Attribute("id"), declared, actual);
                }
                // The key keeps the '#' so it matches input source attributes directly.
                sourceSizes["#" + (string)source.Attribute("id")] = (int)accessor.Attribute("count");
            }

            XElement vertices = mesh.Element(Ns + "vertices");
            if (vertices != null)
            {
                // The POSITION input's source is read; it must name one of this mesh's sources.
                string positions = (string)vertices.Elements(Ns + "input").FirstOrDefault(i => (string)i.Attribute("semantic") == "POSITION")?.Attribute("source");
                if (positions == null || !sourceSizes.ContainsKey(positions))
                {
                    return "Vertices '" + (string)vertices.Attribute("id") + "' have no position source.";
                }
                // VERTEX inputs point at the vertices element, so its id gets the size of the
                // position source.
                sourceSizes["#" + (string)vertices.Attribute("id")] = sourceSizes[positions];
            }

            foreach (XElement primitive in mesh.Elements().Where(e => e.Name == Ns + "triangles" || e.Name == Ns + "tristrips"))
            {
                var inputs = primitive.Elements(Ns + "input").ToList();
                // The stride is the highest offset plus one. Offsets 0 and 1 give a stride of 2
                // indices per vertex.
                int stride = inputs.Max(i => (int)i.Attribute("offset")) + 1;
                foreach (XElement p in primitive.Elements(Ns + "p"))
                {
                    double[] indices = ParseNumbers(p.Value);
                    // For example, 7 indices with a stride of 2 do not form whole vertices.
                    if (indices.Length % stride != 0)
                    {
                        return "A primitive list does not hold whole vertices.";
                    }
                    foreach (XElement input in inputs)
                    {
                        string source = (string)input.Attribute("source");
                        int offset = (int)input.Attribute("offset");
                        if (!sourceSizes.TryGetValue(source, out int size))
                        {
                            return "Unresolved source '" + source + "'.";
                        }
                        // This input's indices sit at offset, offset + stride, and so on. Each
                        // must lie in the range [0, size).
                        for (int i = offset; i < indices.Length; i += stride)
                        {
                            if (indices[i] < 0 || indices[i] >= size)
                            {
                                return string.Format(CultureInfo.InvariantCulture, "Index {0} is outside source '{1}'.", indices[i], source);
                            }
                        }
                    }
                    int vertexCount = indices.Length / stride;
                    // A p of 12 indices at stride 2 holds 6 vertices: 2 triangles in a triangles
                    // element, or 4 in a strip.
                    triangleCount += primitive.Name == Ns + "triangles" ? vertexCount / 3 : System.Math.Max(0, vertexCount - 2);
                }
            }
            return null;
        }

        private static double[] ParseNumbers(string text)
        {
            // Empty tokens are dropped, so runs of whitespace or an empty text give no values. A
            // token that is not a number throws FormatException, which TestLoadFromFile reports.
            return text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
