/*
 * Simplifies a triangle mesh by collapsing edges onto existing positions. CrunchMesh works out a
 * triangle target from the optimisation percent, and a private Cruncher builds shared-position
 * adjacency and per-position plane quadrics from the source, runs cost-ordered collapse passes in
 * Reduce, then writes the survivors into the output mesh. Positions on face outlines and on open
 * or non-manifold edges are locked and never move, though other positions can collapse onto them.
 * No new coordinates are made, so the output reuses source positions, normals, face pids and
 * colours, and copies the edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace MeshTessellatorManaged
{
    /// <summary>
    /// Mesh optimisation ("crunching"): reduces the number of triangles of a mesh by collapsing
    /// edges, cheapest first by the quadric error of the move, until the share of triangles given
    /// by MeshOptimizationPercent is gone or nothing more can be collapsed. Vertices on face
    /// borders and on open mesh borders never move, so face outlines, pids and colours stay as
    /// they were; only the inside of faces is simplified. Triangles with NaN or infinite
    /// coordinates are dropped.
    /// </summary>
    public static class MeshTessellatorManaged
    {
        /// <summary>
        /// A collapse may turn a remaining triangle by at most 45 degrees.
        /// </summary>
        private const double MinNormalCosine = 0.7071;

        /// <summary>
        /// A remaining triangle's area must stay above this share of its longest edge squared (an
        /// equilateral triangle has 0.433).
        /// </summary>
        private const double MinShape = 0.02;

        /// <summary>
        /// Shared by all calls on all threads; Interlocked makes each increment atomic, and the
        /// unchecked cast turns values past int.MaxValue into large uints instead of failing.
        /// </summary>
        private static int timeStampCounter;

        /// <summary>
        /// Optimises info.MeshToCrunch (or info.InMesh when that is not set) into info.OutMesh and
        /// sets IsDoubleSided and TimeStamp. Returns success, or a failure with the reason.
        /// </summary>
        public static IOutputArgs CrunchMesh(MeshCrunchInfo info)
        {
            try
            {
                // MeshToCrunch wins when set; with neither mesh there is nothing to do and OutMesh
                // is left untouched.
                PartMesh source = info.MeshToCrunch ?? info.InMesh;
                if (source == null)
                {
                    return CoreOutputArgs.Fail("No mesh to optimize");
                }

                if (info.OutMesh == null)
                {
                    info.OutMesh = new PartMesh();
                }

                var crunch = new Cruncher(source);
                // The percent is clamped to 0..100 and missing settings count as 0, which makes
                // the target equal to the triangle count so Reduce collapses nothing.
                double percent = System.Math.Max(0.0, System.Math.Min(100.0, info.MeshSettings?.MeshOptimizationPercent ?? 0.0));
                // Example: 1000 usable triangles at 30% give ceil(700) = 700, and 50 expected hole
                // polygons raise the target to 750. TriangleCount already leaves out degenerate
                // and non-finite triangles, so the output can be smaller than the input even at
                // 0%.
                int target = (int)System.Math.Ceiling(crunch.TriangleCount * (1.0 - percent / 100.0))
                             + System.Math.Max(0, info.ExpectedPolyReductionDueToRemoveHoles);
                crunch.Reduce(target);
                crunch.Write(info.OutMesh);
                // An edge with only one triangle means back faces can be seen.
                info.IsDoubleSided = crunch.IsOpen;
                info.TimeStamp = unchecked((uint)Interlocked.Increment(ref timeStampCounter));
                return CoreOutputArgs.Succeed();
            }
            catch (Exception ex)
            {
                // Any exception, including one from Write, becomes a failure result with its
                // message instead of escaping.
                return CoreOutputArgs.Fail("Mesh optimization failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The working state of one optimisation: triangles over shared positions, the triangles
        /// around each position, and an error quadric per position.
        /// </summary>
        private sealed class Cruncher
        {
            private readonly PartMesh source;
            private readonly Vector3d[] points;
            /// <summary>
            /// Per triangle, its three position indices; Collapse rewrites them in place.
            /// </summary>
            private readonly List<int[]> trianglePositions = new List<int[]>();
            /// <summary>
            /// Per triangle, its three source vertex indices in the same corner order, kept in step
            /// with trianglePositions so Write can recover normals.
            /// </summary>
            private readonly List<int[]> triangleVertices = new List<int[]>();
            private readonly List<int> triangleFaces = new List<int>();
            /// <summary>
            /// Collapsed triangles are marked dead instead of removed, so triangle indices stay
            /// valid in every set.
            /// </summary>
            private readonly List<bool> triangleAlive = new List<bool>();
            /// <summary>
            /// The live triangles at each position; an empty set means the position is gone or
            /// unused.
            /// </summary>
            private readonly HashSet<int>[] trianglesAtPosition;
            /// <summary>
            /// A locked position is never the source of a collapse.
            /// </summary>
            private readonly bool[] locked;
            /// <summary>
            /// Per position, the upper triangle of a symmetric 4x4 plane quadric as 10 values, in
            /// the order AddPlaneQuadric builds.
            /// </summary>
            private readonly double[][] quadrics;
            /// <summary>
            /// The first source vertex seen at each position within each face; Collapse uses it to
            /// give a moved corner a vertex, and so a normal, of the same face.
            /// </summary>
            private readonly Dictionary<(int face, int position), int> vertexAtFacePosition = new Dictionary<(int, int), int>();

            public Cruncher(PartMesh source)
            {
                this.source = source;
                // Positions are copied into doubles so that normals, areas and quadrics are
                // computed in double precision.
                points = source.PositionList.Select(p => new Vector3d(p.x, p.y, p.z)).ToArray();
                trianglesAtPosition = new HashSet<int>[points.Length];
                locked = new bool[points.Length];
                quadrics = new double[points.Length][];
                for (int i = 0; i < points.Length; i++)
                {
                    trianglesAtPosition[i] = new HashSet<int>();
                    quadrics[i] = new double[10];
                }

                for (int f = 0; f < source.TriStripFaceList.Count; f++)
                {
                    foreach (int[] triangle in source.TriStripFaceList[f].GetTriangles())
                    {
                        // Vertices map to positions so that triangles sharing a location but with
                        // split normals still count as neighbours.
                        int[] p = triangle.Select(v => source.Vertex2PositionMap[v]).ToArray();
                        // A triangle with a repeated position has no area and no usable edge, so
                        // it is dropped, as is any triangle touching a NaN or infinite coordinate
                        // or normal.
                        if (p[0] == p[1] || p[1] == p[2] || p[0] == p[2] || !Finite(triangle, p))
                        {
                            continue;
                        }

                        int t = trianglePositions.Count;
                        trianglePositions.Add(p);
                        // Cloned because Collapse edits the triangle's vertex array.
                        triangleVertices.Add((int[])triangle.Clone());
                        triangleFaces.Add(f);
                        triangleAlive.Add(true);
                        for (int k = 0; k < 3; k++)
                        {
                            trianglesAtPosition[p[k]].Add(t);
                            if (!vertexAtFacePosition.ContainsKey((f, p[k])))
                            {
                                vertexAtFacePosition.Add((f, p[k]), triangle[k]);
                            }
                        }

                        AddPlaneQuadric(p);
                    }
                }

                // Only kept triangles are counted, so this is the base for the target.
                TriangleCount = trianglePositions.Count;
                // Must run after every triangle is in, because locking depends on full edge counts
                // and face membership.
                LockBorders();
            }

            public int TriangleCount { get; private set; }

            /// <summary>
            /// True when some edge belongs to only one triangle.
            /// </summary>
            public bool IsOpen { get; private set; }

            /// <summary>
            /// Collapses edges in passes, cheapest first, until at most <paramref name="target"/>
            /// triangles are left or a pass finds nothing it may collapse.
            /// </summary>
            public void Reduce(int target)
            {
                while (TriangleCount > target)
                {
                    // Each pass gathers at most one candidate per unlocked, still-used position:
                    // the cheapest neighbour for it to move onto.
                    var candidates = new List<(double cost, int from, int to)>();
                    for (int a = 0; a < points.Length; a++)
                    {
                        if (locked[a] || trianglesAtPosition[a].Count == 0)
                        {
                            continue;
                        }

                        double best = double.MaxValue;
                        int bestTo = -1;
                        foreach (int b in Neighbours(a))
                        {
                            // The position moves onto b's existing point, so the cost is a's
                            // accumulated plane error at b plus b's own error there.
                            double cost = Error(quadrics[a], points[b]) + Error(quadrics[b], points[b]);
                            if (cost < best)
                            {
                                best = cost;
                                bestTo = b;
                            }
                        }

                        if (bestTo >= 0)
                        {
                            candidates.Add((best, a, bestTo));
                        }
                    }

                    // Costs were computed at the start of the pass; marking the source and all its
                    // neighbours as touched keeps later collapses in this pass away from any
                    // neighbourhood that has changed, so their costs and checks still hold.
                    var touched = new bool[points.Length];
                    bool collapsedAny = false;
                    foreach ((double cost, int from, int to) in candidates.OrderBy(c => c.cost))
                    {
                        // Re-checked before each collapse, since each collapse removes at least
                        // one triangle and the target can be reached mid-pass.
                        if (TriangleCount <= target)
                        {
                            break;
                        }

                        if (touched[from] || touched[to] || !CanCollapse(from, to))
                        {
                            continue;
                        }

                        foreach (int n in Neighbours(from))
                        {
                            touched[n] = true;
                        }

                        touched[from] = true;
                        Collapse(from, to);
                        collapsedAny = true;
                    }

                    // With no legal collapse left, the loop stops even above the target, so it
                    // always ends.
                    if (!collapsedAny)
                    {
                        break;
                    }
                }
            }

            /// <summary>
            /// Writes the remaining triangles into <paramref name="target"/>, keeping only the
            /// positions, normals and vertices they use, one strip per triangle. Faces keep their
            /// order, pid and colour; edges are copied.
            /// </summary>
            public void Write(PartMesh target)
            {
                // Cleared first so the output holds only this result, even when OutMesh is reused.
                target.Clear();
                var positionMap = new Dictionary<int, int>();
                var normalMap = new Dictionary<int, int>();
                var vertexMap = new Dictionary<int, int>();
                // A face is made for each source face, even one left with no triangles, so
                // triangleFaces indices still match and the face order is kept.
                var faces = source.TriStripFaceList.Select(f => new TriStripFace(f.Color)
                {
                    FacePid = f.FacePid,
                    HasColorAttribute = f.HasColorAttribute
                }).ToList();

                for (int t = 0; t < trianglePositions.Count; t++)
                {
                    if (!triangleAlive[t])
                    {
                        continue;
                    }

                    // A three-vertex strip is one triangle.
                    var strip = new TriStrip();
                    foreach (int vertex in triangleVertices[t])
                    {
                        // Vertices, positions and normals are renumbered in order of first use, so
                        // those no surviving triangle uses are dropped.
                        if (!vertexMap.TryGetValue(vertex, out int newVertex))
                        {
                            int position = Map(positionMap, source.Vertex2PositionMap[vertex], target.PositionList, source.PositionList);
                            int normal = Map(normalMap, source.Vertex2NormalMap[vertex], target.NormalList, source.NormalList);
                            newVertex = target.Vertex2PositionMap.Count;
                            target.Vertex2PositionMap.Add(position);
                            target.Vertex2NormalMap.Add(normal);
                            vertexMap.Add(vertex, newVertex);
                        }

                        strip.vertexList.Add(newVertex);
                    }

                    faces[triangleFaces[t]].StripData.Add(strip);
                }

                target.TriStripFaceList.AddRange(faces);
                foreach (EdgeCurve edge in source.EdgeList)
                {
                    // Each edge gets a new curve with the same pid and points, so the output does
                    // not share the source's edge objects.
                    var copy = new EdgeCurve(edge.EdgePid);
                    copy.Points.AddRange(edge.Points);
                    target.EdgeList.Add(copy);
                }
            }

            /// <summary>
            /// Returns the new index for a source index and copies the item across the first time:
            /// e.g. if source position 5 is used first it becomes 0, and every later use of 5
            /// returns 0.
            /// </summary>
            private static int Map(Dictionary<int, int> map, int index, List<Coords3f> to, List<Coords3f> from)
            {
                if (!map.TryGetValue(index, out int mapped))
                {
                    mapped = to.Count;
                    to.Add(from[index]);
                    map.Add(index, mapped);
                }

                return mapped;
            }

            /// <summary>
            /// Checks the three corners' positions and their normals, which are looked up through
            /// the source's vertex-to-normal map.
            /// </summary>
            private bool Finite(int[] vertices, int[] positions)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3d p = points[positions[k]];
                    Coords3f n = source.NormalList[source.Vertex2NormalMap[vertices[k]]];
                    if (!IsFinite(p.X) || !IsFinite(p.Y) || !IsFinite(p.Z) || !IsFinite(n.x) || !IsFinite(n.y) || !IsFinite(n.z))
                    {
                        return false;
                    }
                }

                return true;
            }

            private static bool IsFinite(double value)
            {
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }

            /// <summary>
            /// Locks every position on an open border, on a non-manifold edge or where triangles
            /// of different faces meet.
            /// </summary>
            private void LockBorders()
            {
                // Counts the triangles on each undirected edge; EdgeKey makes (3,8) and (8,3) the
                // same key.
                var edgeUse = new Dictionary<(int, int), int>();
                for (int t = 0; t < trianglePositions.Count; t++)
                {
                    int[] p = trianglePositions[t];
                    for (int k = 0; k < 3; k++)
                    {
                        var key = EdgeKey(p[k], p[(k + 1) % 3]);
                        edgeUse.TryGetValue(key, out int count);
                        edgeUse[key] = count + 1;
                    }
                }

                // A count of 1 is an open border and a count of 3 or more is a non-manifold edge;
                // in either case both ends are locked.
                foreach (KeyValuePair<(int, int), int> edge in edgeUse.Where(e => e.Value != 2))
                {
                    if (edge.Value == 1)
                    {
                        IsOpen = true;
                    }

                    locked[edge.Key.Item1] = true;
                    locked[edge.Key.Item2] = true;
                }

                for (int p = 0; p < points.Length; p++)
                {
                    // A position used by triangles of more than one face lies on a face outline.
                    if (trianglesAtPosition[p].Select(t => triangleFaces[t]).Distinct().Count() > 1)
                    {
                        locked[p] = true;
                    }
                }
            }

            /// <summary>
            /// The positions that share a live triangle with the given one, without itself or
            /// repeats; computed again on each enumeration.
            /// </summary>
            private IEnumerable<int> Neighbours(int position)
            {
                return trianglesAtPosition[position]
                    .SelectMany(t => trianglePositions[t])
                    .Where(p => p != position)
                    .Distinct();
            }

            /// <summary>
            /// A collapse of <paramref name="from"/> onto <paramref name="to"/> must keep the mesh
            /// manifold (the two share exactly the neighbours of the triangles on their edge) and
            /// must not flip or flatten any triangle that remains.
            /// </summary>
            private bool CanCollapse(int from, int to)
            {
                if (trianglesAtPosition[from].Count == 0 || trianglesAtPosition[to].Count == 0)
                {
                    return false;
                }

                // Triangles holding both ends lie on the edge and will vanish; none means the two
                // are no longer joined by an edge.
                int shared = trianglesAtPosition[from].Count(t => trianglePositions[t].Contains(to));
                if (shared == 0)
                {
                    return false;
                }

                // For a manifold edge the only common neighbours are the opposite corners of its
                // triangles, e.g. 2 for an inside edge; more would fold other triangles together
                // or duplicate them.
                int common = Neighbours(from).Intersect(Neighbours(to)).Count();
                if (common != shared)
                {
                    return false;
                }

                foreach (int t in trianglesAtPosition[from])
                {
                    int[] p = trianglePositions[t];
                    if (p.Contains(to))
                    {
                        continue;
                    }

                    // The moved triangle must not turn by more than MaxNormalTurn, must not become
                    // a sliver, and must not repeat a triangle that is already there.
                    Vector3d before = Normal(p[0], p[1], p[2], -1, -1);
                    // The normal with from replaced by to, i.e. the triangle as it would be after
                    // the move.
                    Vector3d after = Normal(p[0], p[1], p[2], from, to);
                    double lengths = before.Length() * after.Length();
                    // A zero length means the triangle is degenerate before or after the move;
                    // otherwise the dot-product test rejects a turn past about 45 degrees.
                    if (lengths == 0 || before.Dot(after) < MinNormalCosine * lengths)
                    {
                        return false;
                    }

                    int[] moved = p.Select(q => q == from ? to : q).ToArray();
                    double longest = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        longest = System.Math.Max(longest, points[moved[k]].DistanceBetween(points[moved[(k + 1) % 3]]));
                    }

                    // The cross product's length is twice the area. Example: a right triangle with
                    // legs 1 and 1 has area 0.5 against 0.02 * 2 = 0.04, so it passes.
                    if (after.Length() / 2.0 < MinShape * longest * longest)
                    {
                        return false;
                    }

                    // Rejects the move when a triangle at to already uses all three moved corners.
                    if (trianglesAtPosition[to].Any(o => !trianglePositions[o].Contains(from)
                                                          && moved.All(q => trianglePositions[o].Contains(q))))
                    {
                        return false;
                    }
                }

                return true;
            }

            private void Collapse(int from, int to)
            {
                // Iterates a copy because killing a triangle removes it from this same set.
                foreach (int t in trianglesAtPosition[from].ToList())
                {
                    int[] p = trianglePositions[t];
                    if (p.Contains(to))
                    {
                        // Triangles on the collapsed edge die and are removed from every
                        // position's set.
                        triangleAlive[t] = false;
                        TriangleCount--;
                        foreach (int q in p)
                        {
                            trianglesAtPosition[q].Remove(t);
                        }

                        continue;
                    }

                    int k = Array.IndexOf(p, from);
                    p[k] = to;
                    // from is unlocked, so all its triangles lie in one face, and to shares a
                    // triangle of that face with it; so this key exists.
                    triangleVertices[t][k] = vertexAtFacePosition[(triangleFaces[t], to)];
                    trianglesAtPosition[to].Add(t);
                }

                // from now has no triangles, so later passes and Neighbours skip it.
                trianglesAtPosition[from].Clear();
                for (int i = 0; i < 10; i++)
                {
                    // to takes on from's planes, so later costs at to also count the surface that
                    // from stood for.
                    quadrics[to][i] += quadrics[from][i];
                }
            }

            /// <summary>
            /// Cross product (b - a) x (c - a), whose length is twice the area; replace and with
            /// swap one position for another, and -1 swaps none.
            /// </summary>
            private Vector3d Normal(int p0, int p1, int p2, int replace, int with)
            {
                Vector3d a = points[p0 == replace ? with : p0];
                Vector3d b = points[p1 == replace ? with : p1];
                Vector3d c = points[p2 == replace ? with : p2];
                return b.Subtract(a).Cross(c.Subtract(a));
            }

            /// <summary>
            /// Adds the area-weighted quadric of the triangle's plane to its three positions.
            /// </summary>
            private void AddPlaneQuadric(int[] p)
            {
                Vector3d n = Normal(p[0], p[1], p[2], -1, -1);
                double area = n.Length() / 2.0;
                // A zero-area triangle has no plane and adds nothing.
                if (area == 0)
                {
                    return;
                }

                n.NormalizeInPlace();
                // d puts the plane n.x + d = 0 through the triangle's first corner.
                double d = -n.Dot(points[p[0]]);
                double[] plane = { n.X, n.Y, n.Z, d };
                // The outer product of (a, b, c, d) with itself; only its 10 distinct entries are
                // stored, row by row from the diagonal.
                var q = new[]
                {
                    plane[0] * plane[0], plane[0] * plane[1], plane[0] * plane[2], plane[0] * plane[3],
                    plane[1] * plane[1], plane[1] * plane[2], plane[1] * plane[3],
                    plane[2] * plane[2], plane[2] * plane[3],
                    plane[3] * plane[3]
                };
                foreach (int position in p)
                {
                    for (int i = 0; i < 10; i++)
                    {
                        // Area weighting makes large triangles count more in the cost.
                        quadrics[position][i] += q[i] * area;
                    }
                }
            }

            /// <summary>
            /// The squared plane distances stored in quadric q, at point v.
            /// </summary>
            private static double Error(double[] q, Vector3d v)
            {
                double x = v.X, y = v.Y, z = v.Z;
                // Computes v^T Q v with v = (x, y, z, 1); off-diagonal terms are doubled because
                // each is stored once. Example: for the plane z = 0 only q[7] is 1, so a point at
                // z = 2 gives 4, the squared distance.
                return q[0] * x * x + 2 * q[1] * x * y + 2 * q[2] * x * z + 2 * q[3] * x
                       + q[4] * y * y + 2 * q[5] * y * z + 2 * q[6] * y
                       + q[7] * z * z + 2 * q[8] * z
                       + q[9];
            }

            private static (int, int) EdgeKey(int a, int b)
            {
                return a < b ? (a, b) : (b, a);
            }
        }
    }
}
