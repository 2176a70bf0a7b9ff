using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// Finds features of a mesh, working on the mesh in place. Planar regions are groups of
    /// connected triangles whose normals lie within the planar angle (degrees) of the region's
    /// first triangle. A hole is an inner border loop of a planar region whose wall goes into the
    /// material (the wall triangles face the hole's axis).
    /// </summary>
    public class FeatureMesh
    {
        private readonly IPartMesh mesh;
        private readonly double planarAngle;

        private readonly List<int[]> triangles = new List<int[]>();
        private readonly List<int> triangleFaces = new List<int>();
        private readonly List<Vector3d> triangleNormals = new List<Vector3d>();
        private readonly Dictionary<(int, int), List<int>> trianglesAtEdge = new Dictionary<(int, int), List<int>>();

        public FeatureMesh(IPartMesh mesh, double planarAngle)
        {
            this.mesh = mesh;
            this.planarAngle = planarAngle;
        }

        /// <summary>
        /// Removes every hole whose diameter lies between the two sizes: the hole's wall (and
        /// bottom) is taken out and its opening in the plane is closed with a flat cap that becomes
        /// part of the surrounding face.
        /// </summary>
        public void RemoveHoles(double minHoleSize, double maxHoleSize)
        {
            CollectTriangles();
            var removed = new bool[triangles.Count];
            var caps = new List<(int face, int[] positions, Vector3d normal)>();
            bool changed = false;

            foreach (List<int> region in PlanarRegions())
            {
                var inRegion = new HashSet<int>(region);
                Vector3d axis = triangleNormals[region[0]];
                List<List<(int from, int to, int triangle)>> loops = BorderLoops(region, inRegion);
                if (loops.Count < 2)
                {
                    continue;
                }

                // The outer border is the widest loop; every other loop is an opening in the plane.
                List<(int from, int to, int triangle)> outer = loops.OrderByDescending(LoopWidth).First();
                foreach (List<(int from, int to, int triangle)> loop in loops.Where(l => l != outer))
                {
                    Vector3d center = LoopCenter(loop);
                    double radius = loop.Max(e => DistanceFromAxis(Point(e.from), center, axis));
                    double diameter = 2.0 * radius;
                    if (diameter < minHoleSize || diameter > maxHoleSize)
                    {
                        continue;
                    }

                    HashSet<int> wall = HoleWall(loop, inRegion, removed, center, axis, radius);
                    if (wall == null)
                    {
                        continue;
                    }

                    foreach (int t in wall)
                    {
                        removed[t] = true;
                    }

                    // Each cap triangle runs over its border edge the other way round from the
                    // plane's triangle, so it faces the same way as the plane.
                    int centerIndex = mesh.PositionList.Count;
                    mesh.PositionList.Add(new Coords3f(center));
                    foreach ((int from, int to, int triangle) edge in loop)
                    {
                        caps.Add((triangleFaces[edge.triangle], new[] { edge.to, edge.from, centerIndex }, axis));
                    }

                    changed = true;
                }
            }

            if (changed)
            {
                Rebuild(removed, caps);
            }
        }

        /// <summary>
        /// Splits each face into one face per planar region of its triangles. A face's first
        /// region keeps its pid and the others get new pids past the highest of the mesh; the new
        /// faces keep the face's colour and hold one strip per triangle. Degenerate triangles stay
        /// with the face's first region.
        /// </summary>
        public void DivideMeshIntoFacesByRegion()
        {
            CollectTriangles();
            var vertexTriangles = new List<int[]>();
            foreach (TriStripFace face in mesh.TriStripFaceList)
            {
                foreach (int[] triangle in face.GetTriangles())
                {
                    int[] p = triangle.Select(v => mesh.Vertex2PositionMap[v]).ToArray();
                    if (p[0] != p[1] && p[1] != p[2] && p[0] != p[2])
                    {
                        vertexTriangles.Add(triangle);
                    }
                }
            }

            var groups = new List<(int face, List<int[]> triangles)>();
            var firstGroupOfFace = new Dictionary<int, List<int[]>>();
            var assigned = new bool[triangles.Count];
            foreach (List<int> region in PlanarRegions())
            {
                foreach (IGrouping<int, int> byFace in region.GroupBy(t => triangleFaces[t]))
                {
                    var list = byFace.Select(t => vertexTriangles[t]).ToList();
                    groups.Add((byFace.Key, list));
                    if (!firstGroupOfFace.ContainsKey(byFace.Key))
                    {
                        firstGroupOfFace.Add(byFace.Key, list);
                    }
                    foreach (int t in byFace)
                    {
                        assigned[t] = true;
                    }
                }
            }

            List<TriStripFace> oldFaces = mesh.TriStripFaceList.ToList();
            int nextPid = oldFaces.Count == 0 ? 1 : oldFaces.Max(f => f.FacePid) + 1;
            var newFaces = new List<TriStripFace>();
            var pidUsed = new HashSet<int>();
            foreach (var (faceIndex, list) in groups.OrderBy(g => g.face))
            {
                TriStripFace old = oldFaces[faceIndex];
                var face = old.HasColorAttribute ? new TriStripFace(old.Color) { HasColorAttribute = true } : new TriStripFace();
                face.FacePid = pidUsed.Add(old.FacePid) ? old.FacePid : nextPid++;
                if (firstGroupOfFace[faceIndex] == list)
                {
                    for (int t = 0; t < assigned.Length; t++)
                    {
                        if (!assigned[t] && triangleFaces[t] == faceIndex)
                        {
                            list.Add(vertexTriangles[t]);
                        }
                    }
                }
                foreach (int[] triangle in list)
                {
                    var strip = new TriStrip();
                    strip.vertexList.AddRange(triangle);
                    face.StripData.Add(strip);
                }
                newFaces.Add(face);
            }

            mesh.TriStripFaceList.Clear();
            mesh.TriStripFaceList.AddRange(newFaces);
        }

        private void CollectTriangles()
        {
            for (int f = 0; f < mesh.TriStripFaceList.Count; f++)
            {
                foreach (int[] triangle in mesh.TriStripFaceList[f].GetTriangles())
                {
                    int[] p = triangle.Select(v => mesh.Vertex2PositionMap[v]).ToArray();
                    if (p[0] == p[1] || p[1] == p[2] || p[0] == p[2])
                    {
                        continue;
                    }

                    int t = triangles.Count;
                    triangles.Add(p);
                    triangleFaces.Add(f);
                    triangleNormals.Add(Point(p[1]).Subtract(Point(p[0])).Cross(Point(p[2]).Subtract(Point(p[0]))).NormalizeInPlace());
                    for (int k = 0; k < 3; k++)
                    {
                        var key = EdgeKey(p[k], p[(k + 1) % 3]);
                        if (!trianglesAtEdge.TryGetValue(key, out List<int> list))
                        {
                            list = new List<int>();
                            trianglesAtEdge.Add(key, list);
                        }

                        list.Add(t);
                    }
                }
            }
        }

        private IEnumerable<List<int>> PlanarRegions()
        {
            double minCos = System.Math.Cos(planarAngle * System.Math.PI / 180.0);
            var visited = new bool[triangles.Count];
            for (int seed = 0; seed < triangles.Count; seed++)
            {
                if (visited[seed] || triangleNormals[seed].Length() == 0)
                {
                    continue;
                }

                var region = new List<int> { seed };
                visited[seed] = true;
                var queue = new Queue<int>(region);
                while (queue.Count > 0)
                {
                    foreach (int n in Neighbours(queue.Dequeue()))
                    {
                        if (!visited[n] && triangleNormals[n].Dot(triangleNormals[seed]) >= minCos)
                        {
                            visited[n] = true;
                            region.Add(n);
                            queue.Enqueue(n);
                        }
                    }
                }

                yield return region;
            }
        }

        /// <summary>
        /// The border edges of a region, each in its triangle's winding direction, chained into
        /// closed loops.
        /// </summary>
        private List<List<(int from, int to, int triangle)>> BorderLoops(List<int> region, HashSet<int> inRegion)
        {
            var outgoing = new Dictionary<int, List<(int from, int to, int triangle)>>();
            foreach (int t in region)
            {
                int[] p = triangles[t];
                for (int k = 0; k < 3; k++)
                {
                    int from = p[k], to = p[(k + 1) % 3];
                    if (trianglesAtEdge[EdgeKey(from, to)].Any(o => o != t && inRegion.Contains(o)))
                    {
                        continue;
                    }

                    if (!outgoing.TryGetValue(from, out List<(int, int, int)> list))
                    {
                        list = new List<(int, int, int)>();
                        outgoing.Add(from, list);
                    }

                    list.Add((from, to, t));
                }
            }

            var loops = new List<List<(int from, int to, int triangle)>>();
            while (outgoing.Count > 0)
            {
                int start = outgoing.Keys.First();
                var loop = new List<(int from, int to, int triangle)>();
                int at = start;
                while (outgoing.TryGetValue(at, out List<(int from, int to, int triangle)> next))
                {
                    (int from, int to, int triangle) edge = next[next.Count - 1];
                    next.RemoveAt(next.Count - 1);
                    if (next.Count == 0)
                    {
                        outgoing.Remove(at);
                    }

                    loop.Add(edge);
                    at = edge.to;
                    if (at == start)
                    {
                        break;
                    }
                }

                if (loop.Count >= 3 && at == start)
                {
                    loops.Add(loop);
                }
            }

            return loops;
        }

        /// <summary>
        /// The triangles behind an opening, found from the opening's edges without leaving the
        /// cylinder of the opening's radius around its axis. Returns null when the wall faces away
        /// from the axis (a boss, not a hole) or nothing lies behind the opening; an empty set when
        /// the wall was already taken out through another opening.
        /// </summary>
        private HashSet<int> HoleWall(List<(int from, int to, int triangle)> loop, HashSet<int> inRegion, bool[] removed,
            Vector3d center, Vector3d axis, double radius)
        {
            double limit = radius * 1.001 + 1e-9;
            double minCos = System.Math.Cos(planarAngle * System.Math.PI / 180.0);
            var wall = new HashSet<int>();
            var queue = new Queue<int>();
            int inward = 0, outward = 0, alreadyRemoved = 0;
            foreach ((int from, int to, int triangle) edge in loop)
            {
                foreach (int t in trianglesAtEdge[EdgeKey(edge.from, edge.to)])
                {
                    if (removed[t])
                    {
                        alreadyRemoved++;
                        continue;
                    }

                    if (inRegion.Contains(t) || !wall.Add(t))
                    {
                        continue;
                    }

                    queue.Enqueue(t);
                    Vector3d middle = Point(triangles[t][0]).Add(Point(triangles[t][1])).AddInPlace(Point(triangles[t][2])).ScaleInPlace(1.0 / 3.0);
                    Vector3d towardsAxis = new Vector3d(middle, center);
                    Vector3d radial = towardsAxis.ScaleAndAdd(axis, -towardsAxis.Dot(axis));
                    if (radial.Dot(triangleNormals[t]) > 0)
                    {
                        inward++;
                    }
                    else
                    {
                        outward++;
                    }
                }
            }

            // The wall of a through hole may already be gone, taken out from its other opening;
            // then only the cap is missing.
            if (wall.Count == 0)
            {
                return alreadyRemoved > 0 ? wall : null;
            }

            if (inward <= outward)
            {
                return null;
            }

            while (queue.Count > 0)
            {
                foreach (int n in Neighbours(queue.Dequeue()))
                {
                    if (inRegion.Contains(n) || removed[n] || wall.Contains(n))
                    {
                        continue;
                    }

                    // A triangle facing along the axis next to the plane outside the opening is
                    // part of that plane, not of the hole's bottom.
                    bool insideCylinder = triangles[n].All(p => Inside(p, center, axis, limit));
                    bool facesAlongAxis = System.Math.Abs(triangleNormals[n].Dot(axis)) >= minCos;
                    if (insideCylinder && (!facesAlongAxis || Neighbours(n).All(m => removed[m] || triangles[m].All(p => Inside(p, center, axis, limit)))))
                    {
                        wall.Add(n);
                        queue.Enqueue(n);
                    }
                }
            }

            return wall;
        }

        /// <summary>
        /// Rewrites every face's strips from the triangles that are left plus the caps, one strip
        /// per triangle. Cap vertices get the plane normal.
        /// </summary>
        private void Rebuild(bool[] removed, List<(int face, int[] positions, Vector3d normal)> caps)
        {
            var kept = new List<int[]>[mesh.TriStripFaceList.Count];
            for (int f = 0; f < kept.Length; f++)
            {
                kept[f] = mesh.TriStripFaceList[f].GetTriangles().Where(tri =>
                {
                    int[] p = tri.Select(v => mesh.Vertex2PositionMap[v]).ToArray();
                    return p[0] == p[1] || p[1] == p[2] || p[0] == p[2] || !IsRemoved(p, f, removed);
                }).ToList();
            }

            var capVertices = new Dictionary<(int, Vector3d), int>();
            foreach ((int face, int[] positions, Vector3d normal) cap in caps)
            {
                var vertices = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    if (!capVertices.TryGetValue((cap.positions[k], cap.normal), out int vertex))
                    {
                        mesh.NormalList.Add(new Coords3f(cap.normal));
                        vertex = mesh.Vertex2PositionMap.Count;
                        mesh.Vertex2PositionMap.Add(cap.positions[k]);
                        mesh.Vertex2NormalMap.Add(mesh.NormalList.Count - 1);
                        capVertices.Add((cap.positions[k], cap.normal), vertex);
                    }

                    vertices[k] = vertex;
                }

                kept[cap.face].Add(vertices);
            }

            for (int f = 0; f < kept.Length; f++)
            {
                List<TriStrip> strips = mesh.TriStripFaceList[f].StripData;
                strips.Clear();
                foreach (int[] triangle in kept[f])
                {
                    var strip = new TriStrip();
                    strip.vertexList.AddRange(triangle);
                    strips.Add(strip);
                }
            }
        }

        private bool IsRemoved(int[] positions, int face, bool[] removed)
        {
            // The triangle is found again through one of its edges: the collected triangle of the
            // same face over the same three positions.
            foreach (int t in trianglesAtEdge[EdgeKey(positions[0], positions[1])])
            {
                if (triangleFaces[t] == face && triangles[t].OrderBy(p => p).SequenceEqual(positions.OrderBy(p => p)))
                {
                    return removed[t];
                }
            }

            return false;
        }

        private IEnumerable<int> Neighbours(int t)
        {
            int[] p = triangles[t];
            for (int k = 0; k < 3; k++)
            {
                foreach (int n in trianglesAtEdge[EdgeKey(p[k], p[(k + 1) % 3])])
                {
                    if (n != t)
                    {
                        yield return n;
                    }
                }
            }
        }

        private double LoopWidth(List<(int from, int to, int triangle)> loop)
        {
            var box = new BBox();
            foreach ((int from, int to, int triangle) edge in loop)
            {
                box.Add(Point(edge.from));
            }

            return box.DiagonalSize;
        }

        private Vector3d LoopCenter(List<(int from, int to, int triangle)> loop)
        {
            var sum = new Vector3d();
            foreach ((int from, int to, int triangle) edge in loop)
            {
                sum.AddInPlace(Point(edge.from));
            }

            return sum.ScaleInPlace(1.0 / loop.Count);
        }

        private bool Inside(int position, Vector3d center, Vector3d axis, double limit)
        {
            return DistanceFromAxis(Point(position), center, axis) <= limit;
        }

        private static double DistanceFromAxis(Vector3d point, Vector3d center, Vector3d axis)
        {
            Vector3d offset = new Vector3d(center, point);
            return offset.ScaleAndAdd(axis, -offset.Dot(axis)).Length();
        }

        private Vector3d Point(int position)
        {
            return PartMesh.ToVector(mesh.PositionList[position]);
        }

        private static (int, int) EdgeKey(int a, int b)
        {
            return a < b ? (a, b) : (b, a);
        }
    }
}
