/*
 * Adds cut caps for every view that has clipping planes. AddHeavyWeightViewCaps runs through those
 * views, removes earlier caps named with the view's prefix, and calls MakeCap for each plane and
 * part occurrence. MakeCap slices the world-space triangles into 2D segments in the plane's own
 * frame, JoinLoops chains them into loops, and Triangulate nests, bridges and ear-clips them. The
 * triangles then go back to 3D and are clipped by the view's other planes. AddTriangles packs the
 * results into Primitives and AddCap attaches them to the root assembly and shows them in the
 * view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Closes the sections that a view's clipping planes cut through part meshes. For each plane
    /// the triangles of every part occurrence are cut into segments, the segments are joined into
    /// loops, nested loops become holes, and each region is triangulated in the plane. A cap on
    /// one plane is trimmed by the view's other planes, which keep the side their normal points
    /// to. The caps are supplemental geometry of kind EGeneratedCutCap on the root assembly,
    /// shown in their view only.
    /// </summary>
    public class CapTool : ICapTool
    {
        /// <summary>
        /// Caps are named "Cap_&lt;viewId&gt;_&lt;number&gt;". The underscore after the id keeps
        /// the removal for view 1 ("Cap_1_") from matching caps of view 12 ("Cap_12_").
        /// </summary>
        private const string CapPrefix = "Cap_";

        private readonly bool keepExistingCaps;
        /// <summary>
        /// Read only by JoinLoops, which decides whether unclosed chains are kept.
        /// </summary>
        private readonly bool capOpenSections;

        /// <param name="keepExistingCaps">False to remove a view's earlier generated caps first.</param>
        /// <param name="capOpenSections">False to skip cut chains that do not close (open meshes).</param>
        public CapTool(bool keepExistingCaps, bool capOpenSections)
        {
            this.keepExistingCaps = keepExistingCaps;
            this.capOpenSections = capOpenSections;
        }

        /// <summary>
        /// With <paramref name="compressClippingPlaneCaps"/> a view gets one cap geometry holding
        /// all its caps, with unused vertices dropped; otherwise one geometry per plane and part
        /// occurrence. The cap colour is <paramref name="capColor"/>, or the part's colour when
        /// <paramref name="usePartOccurrenceColor"/>.
        /// </summary>
        public void AddHeavyWeightViewCaps(ICadDocument cadDocument, Color capColor, bool usePartOccurrenceColor, bool compressClippingPlaneCaps, ProgressTracker progressTracker)
        {
            ICadProduct product = cadDocument.GetProduct();
            ICadAssembly root = product.RootAssembly;
            // Without a root assembly there is nothing to attach caps to, so no view is processed
            // and progress is never initialised.
            if (root == null)
            {
                return;
            }

            // Only views that are not deleted and have at least one plane count, and progress is
            // measured in these views.
            List<INamedView> views = product.Views.Where(v => !v.IsDeleted && v.ClippingPlaneCount > 0).ToList();
            progressTracker?.Init(views.Count);
            // Filtered once and reused for every view and plane. Occurrences whose part has no
            // mesh are skipped.
            var partOccurrences = product.Occurrences.OfType<ICadPartOccurrence>().Where(o => o.ReferencedPart?.GetMesh() != null).ToList();
            // The R, G and B bytes are scaled to 0..1, e.g. 128 becomes about 0.502.
            var color = new Color4f(capColor.R / 255f, capColor.G / 255f, capColor.B / 255f);
            foreach (INamedView view in views)
            {
                string viewPrefix = CapPrefix + view.Id.ToString(CultureInfo.InvariantCulture) + "_";
                if (!keepExistingCaps)
                {
                    // The matches are copied into a list before removal begins, so the geometry
                    // collection is not changed while it is enumerated. A null name is treated as
                    // empty and never matches.
                    foreach (ICadSupplementalGeometry old in root.SupplementalGeometry
                        .Where(g => g.SupplementalGeometryType == SupplementalGeometryType.EGeneratedCutCap && (g.Name ?? string.Empty).StartsWith(viewPrefix, StringComparison.Ordinal))
                        .ToList())
                    {
                        root.RemoveSupplementalGeometry(old);
                    }
                }

                List<Plane3d> planes = view.ClippingPlanes.ToList();
                // A non-null shared Primitives selects the compressed mode. Every occurrence's
                // triangles then accumulate in it instead of getting their own cap.
                Primitives.Primitives shared = compressClippingPlaneCaps ? new Primitives.Primitives() : null;
                int capNumber = 0;
                for (int p = 0; p < planes.Count; p++)
                {
                    // Every plane except the current one. With planes 0, 1 and 2, the cap on plane
                    // 0 is trimmed by planes 1 and 2.
                    List<Plane3d> trimmingPlanes = planes.Where((_, i) => i != p).ToList();
                    foreach (ICadPartOccurrence occurrence in partOccurrences)
                    {
                        List<Vector3d[]> triangles = MakeCap(occurrence.ReferencedPart.GetMesh(), occurrence.GetFullyResolvedTransform(), planes[p], trimmingPlanes);
                        if (triangles.Count == 0)
                        {
                            continue;
                        }

                        // Chosen per occurrence, so in compressed mode one geometry can hold
                        // groups of several colours.
                        Color4f capColor4 = usePartOccurrenceColor ? occurrence.ReferencedPart.DominantColor : color;
                        Primitives.Primitives primitives = shared ?? new Primitives.Primitives();
                        AddTriangles(primitives, triangles, capColor4);
                        if (shared == null)
                        {
                            // The number runs across all planes of the view, giving Cap_<id>_0,
                            // Cap_<id>_1 and so on in plane-then-occurrence order.
                            AddCap(root, product, view, viewPrefix + (capNumber++).ToString(CultureInfo.InvariantCulture), primitives);
                        }
                    }
                }

                // The compressed cap is added only when at least one group was added. Its single
                // cap always takes number 0.
                if (shared != null && shared.PrimitiveGroupCount > 0)
                {
                    shared.Compress();
                    AddCap(root, product, view, viewPrefix + "0", shared);
                }

                // Counted per view, even when the view produced no caps.
                progressTracker?.FinishedItem();
            }
        }

        /// <summary>
        /// The cap triangles (world coordinates) where <paramref name="plane"/> cuts the mesh
        /// placed by <paramref name="transform"/>, trimmed by the other planes.
        /// </summary>
        public List<Vector3d[]> MakeCap(PartMesh mesh, Matrix4x4 transform, Plane3d plane, IList<Plane3d> trimmingPlanes)
        {
            Vector3d normal = plane.NormalVector.Normalize();
            Vector3d origin = plane.PointOnPlane;
            // u and v span the plane, and ToPlane and FromPlane map between world points and (u,
            // v) coordinates in this frame.
            Vector3d u = normal.AnyOrthogonalVector().Normalize();
            Vector3d v = normal.Cross(u);

            var segments = new List<(Vector2, Vector2)>();
            foreach (TriStripFace face in mesh.TriStripFaceList)
            {
                foreach (int[] triangle in face.GetTriangles())
                {
                    var corners = new Vector3d[3];
                    var distances = new double[3];
                    for (int i = 0; i < 3; i++)
                    {
                        Coords3f c = mesh.PositionList[mesh.Vertex2PositionMap[triangle[i]]];
                        // A null transform means the mesh coordinates are used directly as world
                        // coordinates.
                        corners[i] = transform == null ? new Vector3d(c.x, c.y, c.z) : transform.TransformPosition(new Vector3d(c.x, c.y, c.z));
                        // Signed distance along the unit normal: positive on the side the normal
                        // points to, negative behind.
                        distances[i] = corners[i].Subtract(origin).Dot(normal);
                    }

                    var crossings = new List<Vector3d>();
                    for (int i = 0; i < 3; i++)
                    {
                        int j = (i + 1) % 3;
                        // An edge crosses when its ends lie on opposite sides; a corner on the
                        // plane counts for the edge leaving it only, so it is not taken twice.
                        if ((distances[i] < 0) != (distances[j] < 0))
                        {
                            // Linear interpolation along the edge. Distances 2 and -1 give t =
                            // 2/3, so the crossing lies two-thirds of the way from corner i to
                            // corner j.
                            double t = distances[i] / (distances[i] - distances[j]);
                            crossings.Add(corners[i].Add(corners[j].Subtract(corners[i]).Scale(t)));
                        }
                    }

                    // Side changes around a closed triangle come in pairs, so the count is 0 or 2.
                    // Zero means the triangle does not reach the other side and gives no segment.
                    if (crossings.Count == 2)
                    {
                        segments.Add((ToPlane(crossings[0], origin, u, v), ToPlane(crossings[1], origin, u, v)));
                    }
                }
            }

            var result = new List<Vector3d[]>();
            // The loops are triangulated in 2D and each triangle is mapped back into world space
            // on the plane.
            foreach (Vector2[] triangle in Triangulate(JoinLoops(segments)))
            {
                var polygon = triangle.Select(p => FromPlane(p, origin, u, v)).ToList();
                foreach (Plane3d trim in trimmingPlanes)
                {
                    // Each trimming plane can shrink the triangle to a convex polygon, or to fewer
                    // than three points, in which case the fan below adds nothing.
                    polygon = ClipToKeptSide(polygon, trim);
                }

                // Fan triangulation, valid because clipping a triangle by half-spaces keeps it
                // convex. Points 0..3 give (0,1,2) and (0,2,3).
                for (int i = 1; i + 1 < polygon.Count; i++)
                {
                    result.Add(new[] { polygon[0], polygon[i], polygon[i + 1] });
                }
            }

            return result;
        }

        /// <summary>
        /// Every corner is added as its own vertex, and the indices follow triangle order. One
        /// group is created per call, so each occurrence keeps its own colour.
        /// </summary>
        private static void AddTriangles(Primitives.Primitives primitives, List<Vector3d[]> triangles, Color4f color)
        {
            var group = new PrimitiveGroup(PrimitiveType.TRIANGLES, color);
            var indices = new List<int>();
            foreach (Vector3d[] triangle in triangles)
            {
                foreach (Vector3d corner in triangle)
                {
                    indices.Add(primitives.AddVertex(corner));
                }
            }

            primitives.AddVertexIndexList(group, indices);
        }

        private static void AddCap(ICadAssembly root, ICadProduct product, INamedView view, string name, Primitives.Primitives primitives)
        {
            // The same name is used for Name and PublishedName. The cap is shown in the view only
            // when its fingerprint is a temporary supplemental one and a root occurrence exists.
            ICadSupplementalGeometry cap = root.CreateCadGeometry(name, SupplementalGeometryType.EGeneratedCutCap);
            cap.Name = cap.PublishedName = name;
            cap.VisualRepresentation = primitives;
            root.AddGeometry(cap);
            if (cap.TemporaryFingerprint is TemporarySupplementalGeometryFingerprint fingerprint && product.RootOccurrence != null)
            {
                view.AddEntityToShow(fingerprint.WithSpecifiedOccurrence(product.RootOccurrence.BreadCrumbPath));
            }
        }

        /// <summary>
        /// Joins the segments into closed loops by their end points (equal within a small
        /// tolerance). Chains that do not close are kept only when open sections are capped.
        /// </summary>
        private List<List<Vector2>> JoinLoops(List<(Vector2 a, Vector2 b)> segments)
        {
            var loops = new List<List<Vector2>>();
            // Maps a rounded end point to the indices of the segments touching it. A segment whose
            // two ends share a key is listed twice under that key.
            var byPoint = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < segments.Count; i++)
            {
                Add(byPoint, segments[i].a.Key, i);
                Add(byPoint, segments[i].b.Key, i);
            }

            var used = new bool[segments.Count];
            for (int start = 0; start < segments.Count; start++)
            {
                if (used[start])
                {
                    continue;
                }

                used[start] = true;
                // A chain starts from an unused segment and grows only from its b end.
                var loop = new List<Vector2> { segments[start].a, segments[start].b };
                bool closed = false;
                while (true)
                {
                    Vector2 end = loop[loop.Count - 1];
                    // Requiring more than two points stops a single segment from counting as
                    // closed. The repeated start point is dropped so each loop point appears once.
                    if (end.Key == loop[0].Key && loop.Count > 2)
                    {
                        loop.RemoveAt(loop.Count - 1);
                        closed = true;
                        break;
                    }

                    int next = -1;
                    // Takes the first unused segment at the end point. Where more than two
                    // segments meet, the segment order decides the path.
                    foreach (int candidate in byPoint[end.Key])
                    {
                        if (!used[candidate])
                        {
                            next = candidate;
                            break;
                        }
                    }

                    if (next < 0)
                    {
                        break;
                    }

                    used[next] = true;
                    // Appends whichever end of the next segment is not the shared point.
                    loop.Add(segments[next].a.Key == end.Key ? segments[next].b : segments[next].a);
                }

                // A chain of fewer than three points encloses no area.
                if (loop.Count >= 3 && (closed || capOpenSections))
                {
                    loops.Add(loop);
                }
            }

            return loops;
        }

        /// <summary>
        /// Triangulates the region inside the loops by the even-odd rule: a loop inside an odd
        /// number of others is a hole of the smallest loop around it.
        /// </summary>
        internal static IEnumerable<Vector2[]> Triangulate(List<List<Vector2>> loops)
        {
            // depth counts the loops that contain a loop's first point, and parent is the smallest
            // of those by area. For a square holding a hole holding an island, the depths are 0, 1
            // and 2: the square and the island are filled, and the hole belongs to the square.
            int[] depth = new int[loops.Count];
            int[] parent = Enumerable.Repeat(-1, loops.Count).ToArray();
            for (int i = 0; i < loops.Count; i++)
            {
                for (int j = 0; j < loops.Count; j++)
                {
                    if (i != j && Contains(loops[j], loops[i][0]))
                    {
                        depth[i]++;
                        if (parent[i] < 0 || Math.Abs(Area(loops[j])) < Math.Abs(Area(loops[parent[i]])))
                        {
                            parent[i] = j;
                        }
                    }
                }
            }

            for (int i = 0; i < loops.Count; i++)
            {
                // Odd-depth loops are holes and are triangulated only through their parent.
                if (depth[i] % 2 != 0)
                {
                    continue;
                }

                // The outer loop is made counter-clockwise and holes clockwise, so each bridge
                // splices them into one counter-clockwise boundary.
                List<Vector2> outer = Oriented(loops[i], true);
                var holes = Enumerable.Range(0, loops.Count)
                    .Where(h => parent[h] == i && depth[h] % 2 != 0)
                    .Select(h => Oriented(loops[h], false))
                    .OrderByDescending(h => h.Max(p => p.X))
                    .ToList();
                for (int h = 0; h < holes.Count; h++)
                {
                    outer = Bridge(outer, holes[h], holes.Skip(h + 1));
                }

                foreach (Vector2[] triangle in EarClip(outer))
                {
                    yield return triangle;
                }
            }
        }

        /// <summary>
        /// Joins a hole into the polygon through a cut from the hole's rightmost point to the
        /// nearest polygon point the cut reaches without crossing an edge.
        /// </summary>
        private static List<Vector2> Bridge(List<Vector2> polygon, List<Vector2> hole, IEnumerable<List<Vector2>> otherHoles)
        {
            // The hole's point with the largest X is where its cut starts.
            int m = hole.IndexOf(hole.OrderByDescending(p => p.X).First());
            Vector2 mp = hole[m];
            // A cut must not cross the current polygon, this hole, or any hole still waiting.
            var edges = Edges(polygon).Concat(Edges(hole)).Concat(otherHoles.SelectMany(Edges)).ToList();
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < polygon.Count; i++)
            {
                double distance = (polygon[i].X - mp.X) * (polygon[i].X - mp.X) + (polygon[i].Y - mp.Y) * (polygon[i].Y - mp.Y);
                // Squared distance is enough for finding the nearest point. ProperlyCross ignores
                // edges that share an end with the cut.
                if (distance < bestDistance && !edges.Any(e => ProperlyCross(mp, polygon[i], e.Item1, e.Item2)))
                {
                    best = i;
                    bestDistance = distance;
                }
            }

            if (best < 0)
            {
                // When no polygon point is reachable, the hole is left out and that region is
                // filled.
                return polygon;
            }

            // Splice order: polygon up to best, the hole from m all the way round back to m, then
            // the polygon from best again. With best = 1 and m = 2 on a three-point hole: P0 P1 H2
            // H0 H1 H2 P1 P2 P3.
            var merged = new List<Vector2>(polygon.Take(best + 1));
            for (int k = 0; k <= hole.Count; k++)
            {
                merged.Add(hole[(m + k) % hole.Count]);
            }

            merged.AddRange(polygon.Skip(best));
            return merged;
        }

        private static IEnumerable<Vector2[]> EarClip(List<Vector2> polygon)
        {
            var remaining = new List<Vector2>(polygon);
            // Bounds the loop at n² + 10 steps, so it ends even when no ear can be found.
            int guard = remaining.Count * remaining.Count + 10;
            int i = 0;
            while (remaining.Count > 3 && guard-- > 0)
            {
                int n = remaining.Count;
                Vector2 a = remaining[(i + n - 1) % n], b = remaining[i % n], c = remaining[(i + 1) % n];
                // For a counter-clockwise polygon a positive cross product means b is a convex
                // corner.
                bool convex = Cross(a, b, c) > 0;
                // Points are compared by key, so the doubled bridge points do not block the ear
                // that contains them.
                if (convex && !remaining.Any(p => p.Key != a.Key && p.Key != b.Key && p.Key != c.Key && InTriangle(p, a, b, c)))
                {
                    yield return new[] { a, b, c };
                    remaining.RemoveAt(i % n);
                }
                else if (Math.Abs(Cross(a, b, c)) < 1e-18)
                {
                    // A point on a straight run (or a doubled bridge point) adds no area.
                    remaining.RemoveAt(i % n);
                }
                else
                {
                    i++;
                }

                // Wraps the index after a removal or an advance past the end.
                i = remaining.Count == 0 ? 0 : i % remaining.Count;
            }

            // The last three points become a triangle only when they are counter-clockwise, so a
            // flat remainder is dropped.
            if (remaining.Count == 3 && Cross(remaining[0], remaining[1], remaining[2]) > 0)
            {
                yield return remaining.ToArray();
            }
        }

        /// <summary>
        /// Keeps the part of the polygon on the normal's side, one edge at a time. A kept point is
        /// copied, and an edge that changes side adds its crossing: da = 1 and db = -3 put it a
        /// quarter of the way along.
        /// </summary>
        private static List<Vector3d> ClipToKeptSide(List<Vector3d> polygon, Plane3d plane)
        {
            Vector3d normal = plane.NormalVector.Normalize();
            var result = new List<Vector3d>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector3d a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                double da = a.Subtract(plane.PointOnPlane).Dot(normal), db = b.Subtract(plane.PointOnPlane).Dot(normal);
                if (da >= 0)
                {
                    result.Add(a);
                }

                if ((da >= 0) != (db >= 0))
                {
                    result.Add(a.Add(b.Subtract(a).Scale(da / (da - db))));
                }
            }

            return result;
        }

        private static Vector2 ToPlane(Vector3d p, Vector3d origin, Vector3d u, Vector3d v)
        {
            Vector3d d = p.Subtract(origin);
            // The coordinates are the offset's components along u and v.
            return new Vector2(d.Dot(u), d.Dot(v));
        }

        private static Vector3d FromPlane(Vector2 p, Vector3d origin, Vector3d u, Vector3d v)
        {
            return origin.Add(u.Scale(p.X)).Add(v.Scale(p.Y));
        }

        private static void Add(Dictionary<(long, long), List<int>> map, (long, long) key, int index)
        {
            if (!map.TryGetValue(key, out List<int> list))
            {
                list = new List<int>();
                map.Add(key, list);
            }

            list.Add(index);
        }

        private static IEnumerable<(Vector2, Vector2)> Edges(List<Vector2> loop)
        {
            return loop.Select((p, i) => (p, loop[(i + 1) % loop.Count]));
        }

        private static double Area(List<Vector2> loop)
        {
            // The shoelace formula: positive for counter-clockwise loops.
            return Edges(loop).Sum(e => e.Item1.X * e.Item2.Y - e.Item2.X * e.Item1.Y) / 2;
        }

        private static List<Vector2> Oriented(List<Vector2> loop, bool counterClockwise)
        {
            var copy = new List<Vector2>(loop);
            if ((Area(copy) > 0) != counterClockwise)
            {
                copy.Reverse();
            }

            return copy;
        }

        /// <summary>
        /// Even-odd test with a ray toward +X. The Y condition leaves out horizontal edges, so the
        /// division never divides by zero.
        /// </summary>
        private static bool Contains(List<Vector2> loop, Vector2 p)
        {
            bool inside = false;
            foreach ((Vector2 a, Vector2 b) in Edges(loop))
            {
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        private static double Cross(Vector2 a, Vector2 b, Vector2 c)
        {
            // Twice the signed area of a, b, c: positive when c lies to the left of a→b.
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // Points on an edge count as inside.
            return Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
        }

        private static bool ProperlyCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // Segments sharing an end point, by key, are not treated as crossing.
            if (a.Key == c.Key || a.Key == d.Key || b.Key == c.Key || b.Key == d.Key)
            {
                return false;
            }

            // The strict products leave out touching and collinear cases, so only a true crossing
            // returns true.
            return Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0;
        }

        /// <summary>
        /// A point in the plane of a cap; points within 1e-6 of each other share a key.
        /// </summary>
        internal struct Vector2
        {
            public Vector2(double x, double y)
            {
                X = x;
                Y = y;
                // Coordinates are scaled by 10^6 and rounded, so 0.0000004 gives key 0 and
                // 0.0000006 gives key 1.
                Key = ((long)Math.Round(x * 1e6), (long)Math.Round(y * 1e6));
            }

            public double X { get; }

            public double Y { get; }

            public (long, long) Key { get; }
        }
    }
}
