// Stand-in for the geometry kernel's PK_ C interface: bodies, faces, edges, assemblies,
// instances, body checks and facets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PkKernel
{
    public static partial class PK
    {
        private const double Tolerance = 1e-8;

        #region bodies

        /// <summary>Creates a body of planar faces; edges are made from the loop sides, shared sides once.</summary>
        public static int BODY_create(PkBodyType type, IList<double[][]> faceLoops, out int body)
        {
            body = 0;
            int status = Check();
            if (status != NoErrors)
            {
                return status;
            }

            if (faceLoops == null || faceLoops.Any(l => l == null || l.Length < 3))
            {
                return Fail(ErrorBadArgument, "every face needs a loop of at least three points");
            }

            // Bodies in this stub hold only planar faces given as point loops, with straight edges
            // between loop points; the real kernel's faces and edges also carry surface and curve
            // geometry, so they can be curved.
            var b = Register(new PkBody { Type = type }, PkClass.Body);
            foreach (var loop in faceLoops)
            {
                AddFace(b, loop.ToList(), new List<List<double[]>>(), 0);
            }

            RebuildEdges(b);
            body = b.Tag;
            return Ok();
        }

        public static int BODY_create_empty(out int body)
        {
            body = 0;
            int status = Check();
            if (status == NoErrors)
            {
                body = Register(new PkBody { Type = PkBodyType.Empty }, PkClass.Body).Tag;
            }

            return status;
        }

        public static int BODY_ask_type(int tag, out PkBodyType type)
        {
            type = PkBodyType.Empty;
            int status = Find(tag, out PkBody b);
            if (status == NoErrors)
            {
                type = b.Type;
            }

            return status;
        }

        public static int BODY_set_type(int tag, PkBodyType type)
        {
            int status = Find(tag, out PkBody b);
            if (status == NoErrors)
            {
                b.Type = type;
            }

            return status;
        }

        public static int BODY_ask_faces(int tag, out int[] faces)
        {
            faces = new int[0];
            int status = Find(tag, out PkBody b);
            if (status == NoErrors)
            {
                faces = b.Faces.Select(f => f.Tag).ToArray();
            }

            return status;
        }

        public static int BODY_ask_edges(int tag, out int[] edges)
        {
            edges = new int[0];
            int status = Find(tag, out PkBody b);
            if (status == NoErrors)
            {
                edges = b.Edges.Select(e => e.Tag).ToArray();
            }

            return status;
        }

        /// <summary>
        /// Regions of a body: the outside plus one per closed shell. A shell enclosing positive
        /// volume is solid, one enclosing negative volume (inward faces) is a void.
        /// </summary>
        public static int BODY_ask_regions(int tag, out int regions, out int solidRegions)
        {
            regions = 0;
            solidRegions = 0;
            int status = Find(tag, out PkBody b);
            if (status != NoErrors)
            {
                return status;
            }

            regions = 1;
            foreach (var shell in Shells(b))
            {
                if (!IsClosed(shell))
                {
                    continue;
                }

                regions++;
                if (Volume(shell) > 0)
                {
                    solidRegions++;
                }
            }

            return Ok();
        }

        /// <summary>Transforms a body in place (row-vector 4x4).</summary>
        public static int BODY_transform(int tag, double[] matrix)
        {
            int status = Find(tag, out PkBody b);
            if (status != NoErrors)
            {
                return status;
            }

            foreach (var f in b.Faces)
            {
                f.Outer = f.Outer.Select(p => PkGeometry.Apply(matrix, p)).ToList();
                f.Inner = f.Inner.Select(l => l.Select(p => PkGeometry.Apply(matrix, p)).ToList()).ToList();
            }

            foreach (var e in b.Edges)
            {
                e.Start = PkGeometry.Apply(matrix, e.Start);
                e.End = PkGeometry.Apply(matrix, e.End);
            }

            return Ok();
        }

        /// <summary>Copies a body with its faces, edges, identifiers and attributes.</summary>
        public static int BODY_copy(int tag, out int copy)
        {
            copy = 0;
            int status = Find(tag, out PkBody b);
            if (status != NoErrors)
            {
                return status;
            }

            var c = Register(new PkBody { Type = b.Type, NextIdentifier = b.NextIdentifier }, PkClass.Body);
            b.CopyDataTo(c);
            foreach (var f in b.Faces)
            {
                var nf = AddFace(c, f.Outer.ToList(), f.Inner.Select(l => l.ToList()).ToList(), f.Identifier);
                f.CopyDataTo(nf);
            }

            foreach (var e in b.Edges)
            {
                var ne = AddEdge(c, e.Start, e.End, e.Identifier);
                e.CopyDataTo(ne);
            }

            copy = c.Tag;
            return Ok();
        }

        /// <summary>Moves the faces and edges of the tool bodies into the target and deletes the tools.</summary>
        public static int BODY_unite(int target, int[] tools)
        {
            int status = Find(target, out PkBody b);
            if (status != NoErrors)
            {
                return status;
            }

            foreach (int toolTag in tools)
            {
                status = Find(toolTag, out PkBody tool);
                if (status != NoErrors)
                {
                    return status;
                }

                foreach (var f in tool.Faces)
                {
                    f.Owner = b;
                    f.Identifier = b.Faces.Any(o => o.Identifier == f.Identifier) ? b.NextIdentifier++ : f.Identifier;
                    b.Faces.Add(f);
                }

                foreach (var e in tool.Edges)
                {
                    e.Owner = b;
                    e.Identifier = b.Edges.Any(o => o.Identifier == e.Identifier) ? b.NextIdentifier++ : e.Identifier;
                    b.Edges.Add(e);
                }

                b.NextIdentifier = Math.Max(b.NextIdentifier, tool.NextIdentifier);
                tool.Faces.Clear();
                tool.Edges.Clear();
                entities.Remove(toolTag);
                if (b.Type == PkBodyType.Empty)
                {
                    b.Type = tool.Type;
                }
                else if (tool.Type != b.Type && tool.Type != PkBodyType.Empty)
                {
                    b.Type = PkBodyType.General;
                }
            }

            return Ok();
        }

        /// <summary>
        /// Splits a body into its connected pieces. The first piece stays in the body; the others
        /// become new bodies of the same type. Returns all pieces, the original first.
        /// </summary>
        public static int BODY_disjoin(int tag, out int[] bodies)
        {
            bodies = new int[0];
            int status = Find(tag, out PkBody b);
            if (status != NoErrors)
            {
                return status;
            }

            var shells = Shells(b);
            var result = new List<int> { b.Tag };
            for (int s = 1; s < shells.Count; s++)
            {
                var piece = Register(new PkBody { Type = b.Type, NextIdentifier = b.NextIdentifier }, PkClass.Body);
                b.CopyDataTo(piece);
                foreach (var f in shells[s])
                {
                    b.Faces.Remove(f);
                    f.Owner = piece;
                    piece.Faces.Add(f);
                }

                foreach (var e in b.Edges.Where(e => shells[s].Any(f => Touches(f, e))).ToList())
                {
                    b.Edges.Remove(e);
                    e.Owner = piece;
                    piece.Edges.Add(e);
                }

                result.Add(piece.Tag);
            }

            bodies = result.ToArray();
            return Ok();
        }

        /// <summary>Turns every face over, so solid regions become voids and the other way round.</summary>
        public static int BODY_reverse(int tag)
        {
            int status = Find(tag, out PkBody b);
            if (status == NoErrors)
            {
                foreach (var f in b.Faces)
                {
                    f.Outer.Reverse();
                    f.Inner.ForEach(l => l.Reverse());
                }
            }

            return status;
        }

        /// <summary>
        /// Checks a body and lists its faults: degenerate faces and edges, non-planar faces, and for
        /// solids open or non-manifold edges.
        /// </summary>
        public static int BODY_check(int tag, out string[] faults)
        {
            faults = new string[0];
            int status = Find(tag, out PkBody b);
            if (status != NoErrors)
            {
                return status;
            }

            var list = new List<string>();
            foreach (var f in b.Faces)
            {
                var n = PkGeometry.Normal(f.Outer);
                if (f.Outer.Count < 3 || PkGeometry.LoopArea(f.Outer) < Tolerance)
                {
                    list.Add("face " + f.Identifier + " is degenerate");
                }
                else if (f.Outer.Concat(f.Inner.SelectMany(l => l)).Any(p => Math.Abs(PkGeometry.Dot(PkGeometry.Sub(p, f.Outer[0]), n)) > 1e-6))
                {
                    list.Add("face " + f.Identifier + " is not planar");
                }
            }

            foreach (var e in b.Edges)
            {
                if (PkGeometry.Distance(e.Start, e.End) < Tolerance)
                {
                    list.Add("edge " + e.Identifier + " is degenerate");
                }
                else if (b.Type == PkBodyType.Solid)
                {
                    int uses = b.Faces.Count(f => Touches(f, e));
                    if (uses != 2)
                    {
                        list.Add("edge " + e.Identifier + (uses < 2 ? " is open" : " is non-manifold"));
                    }
                }
            }

            faults = list.ToArray();
            return Ok();
        }

        /// <summary>Removes degenerate edges and edges repeated between the same two points.</summary>
        public static int TOPOL_delete_redundant(int tag)
        {
            int status = Find(tag, out PkBody b);
            if (status != NoErrors)
            {
                return status;
            }

            var kept = new List<PkEdge>();
            foreach (var e in b.Edges.ToList())
            {
                if (PkGeometry.Distance(e.Start, e.End) < Tolerance || kept.Any(k => SameSegment(k, e.Start, e.End)))
                {
                    b.Edges.Remove(e);
                    entities.Remove(e.Tag);
                }
                else
                {
                    kept.Add(e);
                }
            }

            return Ok();
        }

        /// <summary>The body that owns a face or an edge.</summary>
        public static int TOPOL_ask_body(int tag, out int body)
        {
            body = 0;
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                body = e is PkFace f ? f.Owner.Tag : e is PkEdge g ? g.Owner.Tag : 0;
                if (body == 0)
                {
                    return Fail(ErrorWrongClass, "entity " + tag + " is not a face or an edge");
                }
            }

            return status;
        }

        #endregion

        #region faces and edges

        public static int FACE_ask_loops(int tag, out double[][] outer, out double[][][] holes)
        {
            outer = null;
            holes = null;
            int status = Find(tag, out PkFace f);
            if (status == NoErrors)
            {
                outer = f.Outer.ToArray();
                holes = f.Inner.Select(l => l.ToArray()).ToArray();
            }

            return status;
        }

        /// <summary>Cuts a hole into a face; its sides become edges of the body.</summary>
        public static int FACE_add_hole(int tag, double[][] loop)
        {
            int status = Find(tag, out PkFace f);
            if (status != NoErrors)
            {
                return status;
            }

            if (loop == null || loop.Length < 3)
            {
                return Fail(ErrorBadArgument, "a hole needs at least three points");
            }

            f.Inner.Add(loop.ToList());
            RebuildEdges(f.Owner);
            return Ok();
        }

        /// <summary>Fills a hole of a face and drops the edges that bounded only it.</summary>
        public static int FACE_delete_hole(int tag, int index)
        {
            int status = Find(tag, out PkFace f);
            if (status != NoErrors)
            {
                return status;
            }

            if (index < 0 || index >= f.Inner.Count)
            {
                return Fail(ErrorBadArgument, "face has no hole " + index);
            }

            f.Inner.RemoveAt(index);
            RebuildEdges(f.Owner);
            return Ok();
        }

        public static int EDGE_ask_ends(int tag, out double[] start, out double[] end)
        {
            start = end = null;
            int status = Find(tag, out PkEdge e);
            if (status == NoErrors)
            {
                start = e.Start;
                end = e.End;
            }

            return status;
        }

        /// <summary>
        /// Facets one face: triangles no longer than maxFacetSize (0 = no limit), trimmed by the
        /// clipping planes (each plane keeps the side its normal points away from).
        /// </summary>
        public static int FACE_facet(int tag, double maxFacetSize, IList<double[][]> clippingPlanes,
                                     out List<double[]> points, out List<int> triangles, out double[] normal)
        {
            points = new List<double[]>();
            triangles = new List<int>();
            normal = null;
            int status = Find(tag, out PkFace f);
            if (status != NoErrors)
            {
                return status;
            }

            normal = PkGeometry.Normal(f.Outer);
            var tris = new List<int>();
            // Facetting here only triangulates the planar loops and halves long triangle sides.
            // The real kernel also facets curved faces, approximating each surface within
            // tolerances.
            var basePoints = PkGeometry.Triangulate(f.Outer, f.Inner, tris);
            var pieces = new List<List<double[]>>();
            for (int i = 0; i < tris.Count; i += 3)
            {
                pieces.Add(new List<double[]> { basePoints[tris[i]], basePoints[tris[i + 1]], basePoints[tris[i + 2]] });
            }

            foreach (var plane in clippingPlanes ?? new List<double[][]>())
            {
                pieces = pieces.Select(p => PkGeometry.ClipBelow(p, plane[0], plane[1])).Where(p => p.Count >= 3).ToList();
            }

            var outPoints = points;
            var outTriangles = triangles;
            void Emit(double[] a, double[] b, double[] c, int depth)
            {
                double longest = Math.Max(PkGeometry.Distance(a, b), Math.Max(PkGeometry.Distance(b, c), PkGeometry.Distance(c, a)));
                if (maxFacetSize > 0 && longest > maxFacetSize && depth < 12)
                {
                    var ab = PkGeometry.Scale(PkGeometry.Add(a, b), 0.5);
                    var bc = PkGeometry.Scale(PkGeometry.Add(b, c), 0.5);
                    var ca = PkGeometry.Scale(PkGeometry.Add(c, a), 0.5);
                    Emit(a, ab, ca, depth + 1);
                    Emit(ab, b, bc, depth + 1);
                    Emit(ca, bc, c, depth + 1);
                    Emit(ab, bc, ca, depth + 1);
                    return;
                }

                foreach (var p in new[] { a, b, c })
                {
                    outTriangles.Add(outPoints.Count);
                    outPoints.Add(p);
                }
            }

            foreach (var piece in pieces)
            {
                for (int i = 1; i + 1 < piece.Count; i++)
                {
                    Emit(piece[0], piece[i], piece[i + 1], 0);
                }
            }

            return Ok();
        }

        #endregion

        #region assemblies and instances

        public static int ASSEMBLY_create_empty(out int assembly)
        {
            assembly = 0;
            int status = Check();
            if (status == NoErrors)
            {
                assembly = Register(new PkAssembly(), PkClass.Assembly).Tag;
            }

            return status;
        }

        public static int ASSEMBLY_ask_instances(int tag, out int[] instances)
        {
            instances = new int[0];
            int status = Find(tag, out PkAssembly a);
            if (status == NoErrors)
            {
                instances = a.Instances.Select(i => i.Tag).ToArray();
            }

            return status;
        }

        public static int INSTANCE_create(int assembly, int part, double[] transform, out int instance)
        {
            instance = 0;
            PkEntity target = null;
            int status = Find(assembly, out PkAssembly a);
            if (status == NoErrors)
            {
                status = Find(part, out target);
            }

            if (status != NoErrors)
            {
                return status;
            }

            if (!(target is PkBody) && !(target is PkAssembly))
            {
                return Fail(ErrorWrongClass, "an instance must reference a body or an assembly");
            }

            var i = Register(new PkInstance { Owner = a, Part = part, Transform = (double[])(transform ?? PkGeometry.Identity()).Clone() }, PkClass.Instance);
            i.Identifier = a.Instances.Count == 0 ? 1 : a.Instances.Max(x => x.Identifier) + 1;
            a.Instances.Add(i);
            instance = i.Tag;
            return Ok();
        }

        public static int INSTANCE_ask(int tag, out int assembly, out int part, out double[] transform)
        {
            assembly = part = 0;
            transform = null;
            int status = Find(tag, out PkInstance i);
            if (status == NoErrors)
            {
                assembly = i.Owner.Tag;
                part = i.Part;
                transform = (double[])i.Transform.Clone();
            }

            return status;
        }

        public static int INSTANCE_change_part(int tag, int part)
        {
            int status = Find(tag, out PkInstance i);
            if (status == NoErrors)
            {
                status = Find(part, out PkEntity target);
                if (status == NoErrors)
                {
                    i.Part = part;
                }
            }

            return status;
        }

        public static int INSTANCE_set_transform(int tag, double[] transform)
        {
            int status = Find(tag, out PkInstance i);
            if (status == NoErrors)
            {
                i.Transform = (double[])transform.Clone();
            }

            return status;
        }

        #endregion

        #region topology internals

        private static PkFace AddFace(PkBody b, List<double[]> outer, List<List<double[]>> inner, int identifier)
        {
            var f = Register(new PkFace { Owner = b, Outer = outer, Inner = inner }, PkClass.Face);
            f.Identifier = identifier != 0 ? identifier : b.NextIdentifier++;
            b.NextIdentifier = Math.Max(b.NextIdentifier, f.Identifier + 1);
            b.Faces.Add(f);
            return f;
        }

        private static PkEdge AddEdge(PkBody b, double[] start, double[] end, int identifier)
        {
            var e = Register(new PkEdge { Owner = b, Start = start, End = end }, PkClass.Edge);
            e.Identifier = identifier != 0 ? identifier : b.NextIdentifier++;
            b.NextIdentifier = Math.Max(b.NextIdentifier, e.Identifier + 1);
            b.Edges.Add(e);
            return e;
        }

        /// <summary>Makes the edge set match the loop sides: keeps existing edges that still bound a loop, adds the new ones.</summary>
        private static void RebuildEdges(PkBody b)
        {
            var sides = new List<double[][]>();
            foreach (var f in b.Faces)
            {
                foreach (var loop in new[] { f.Outer }.Concat(f.Inner))
                {
                    for (int i = 0; i < loop.Count; i++)
                    {
                        var s = loop[i];
                        var t = loop[(i + 1) % loop.Count];
                        if (!sides.Any(x => Same(x[0], s) && Same(x[1], t) || Same(x[0], t) && Same(x[1], s)))
                        {
                            sides.Add(new[] { s, t });
                        }
                    }
                }
            }

            foreach (var e in b.Edges.ToList())
            {
                if (!sides.Any(x => SameSegment(e, x[0], x[1])))
                {
                    b.Edges.Remove(e);
                    entities.Remove(e.Tag);
                }
            }

            foreach (var s in sides)
            {
                if (!b.Edges.Any(e => SameSegment(e, s[0], s[1])))
                {
                    AddEdge(b, s[0], s[1], 0);
                }
            }
        }

        private static bool Same(double[] a, double[] b) => PkGeometry.Distance(a, b) < 1e-9;

        private static bool SameSegment(PkEdge e, double[] s, double[] t) =>
            (Same(e.Start, s) && Same(e.End, t)) || (Same(e.Start, t) && Same(e.End, s));

        /// <summary>True when the edge is a side of one of the face's loops.</summary>
        private static bool Touches(PkFace f, PkEdge e)
        {
            foreach (var loop in new[] { f.Outer }.Concat(f.Inner))
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    if (SameSegment(e, loop[i], loop[(i + 1) % loop.Count]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Groups faces into shells: faces sharing a side are in one shell.</summary>
        private static List<List<PkFace>> Shells(PkBody b)
        {
            var shells = new List<List<PkFace>>();
            var left = new List<PkFace>(b.Faces);
            while (left.Count > 0)
            {
                var shell = new List<PkFace> { left[0] };
                left.RemoveAt(0);
                for (int k = 0; k < shell.Count; k++)
                {
                    var joined = left.Where(f => b.Edges.Any(e => Touches(f, e) && Touches(shell[k], e))).ToList();
                    joined.ForEach(f => left.Remove(f));
                    shell.AddRange(joined);
                }

                shells.Add(shell);
            }

            return shells;
        }

        /// <summary>A shell is closed when every loop side is shared by exactly two loops of it.</summary>
        private static bool IsClosed(List<PkFace> shell)
        {
            var count = new List<KeyValuePair<double[][], int>>();
            foreach (var f in shell)
            {
                foreach (var loop in new[] { f.Outer }.Concat(f.Inner))
                {
                    for (int i = 0; i < loop.Count; i++)
                    {
                        var s = loop[i];
                        var t = loop[(i + 1) % loop.Count];
                        int at = count.FindIndex(x => Same(x.Key[0], t) && Same(x.Key[1], s) || Same(x.Key[0], s) && Same(x.Key[1], t));
                        if (at < 0)
                        {
                            count.Add(new KeyValuePair<double[][], int>(new[] { s, t }, 1));
                        }
                        else
                        {
                            count[at] = new KeyValuePair<double[][], int>(count[at].Key, count[at].Value + 1);
                        }
                    }
                }
            }

            return count.Count > 0 && count.All(x => x.Value == 2);
        }

        /// <summary>Signed volume enclosed by a shell (positive when its faces point outwards).</summary>
        internal static double Volume(IEnumerable<PkFace> shell)
        {
            double v = 0;
            foreach (var f in shell)
            {
                foreach (var loop in new[] { f.Outer }.Concat(f.Inner))
                {
                    var n = PkGeometry.AreaVector(loop);
                    v += PkGeometry.Dot(loop[0], n) / 6;
                }
            }

            return v;
        }

        #endregion
    }
}
