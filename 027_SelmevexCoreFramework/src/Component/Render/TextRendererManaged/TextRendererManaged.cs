using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmevex.Core.Component.Render.TextRendererManaged
{
    /// <summary>
    /// Fills the outlines of rendered text (glyph contours given as closed point strips) with
    /// triangles, so that annotation text is drawn solid and not only as its outline.
    /// </summary>
    public class TextRendererManaged
    {
        /// <summary>
        /// Triangulates the closed strips of one outline. Strips inside an odd number of other
        /// strips are holes (the inside of an "O"). Returns the triangle corners, three points
        /// (x, y, z) per triangle, or null when nothing can be filled.
        /// </summary>
        public List<double[]> FillMesh(List<List<double[]>> lineStripList)
        {
            if (lineStripList == null)
            {
                return null;
            }

            var strips = lineStripList.Select(OpenStrip).Where(s => s.Count >= 3).ToList();
            if (strips.Count == 0)
            {
                return null;
            }

            // Project onto the plane of the outline: drop the axis the normal points along most.
            double[] normal = new double[3];
            foreach (var strip in strips)
            {
                for (int i = 0; i < strip.Count; i++)
                {
                    double[] a = strip[i], b = strip[(i + 1) % strip.Count];
                    normal[0] += (a[1] - b[1]) * (a[2] + b[2]);
                    normal[1] += (a[2] - b[2]) * (a[0] + b[0]);
                    normal[2] += (a[0] - b[0]) * (a[1] + b[1]);
                }
            }
            int drop = Math.Abs(normal[0]) > Math.Abs(normal[1])
                ? (Math.Abs(normal[0]) > Math.Abs(normal[2]) ? 0 : 2)
                : (Math.Abs(normal[1]) > Math.Abs(normal[2]) ? 1 : 2);
            int u = drop == 0 ? 1 : 0, v = drop == 2 ? 1 : 2;
            var flat = strips.Select(s => s.Select(p => new[] { p[u], p[v] }).ToList()).ToList();

            // Nesting depth of each strip decides outer contour or hole.
            var depth = new int[strips.Count];
            for (int i = 0; i < strips.Count; i++)
            {
                for (int j = 0; j < strips.Count; j++)
                {
                    if (i != j && Contains(flat[j], flat[i][0]))
                    {
                        depth[i]++;
                    }
                }
            }

            var triangles = new List<double[]>();
            for (int outer = 0; outer < strips.Count; outer++)
            {
                if (depth[outer] % 2 != 0)
                {
                    continue;
                }

                // The polygon is a list of (strip, point) references; holes are bridged into it.
                var polygon = Enumerable.Range(0, strips[outer].Count).Select(k => Tuple.Create(outer, k)).ToList();
                if (SignedArea(flat[outer]) < 0)
                {
                    polygon.Reverse();
                }
                for (int hole = 0; hole < strips.Count; hole++)
                {
                    if (depth[hole] == depth[outer] + 1 && Contains(flat[outer], flat[hole][0]))
                    {
                        BridgeHole(polygon, hole, flat);
                    }
                }
                EarClip(polygon, flat, strips, triangles);
            }
            return triangles.Count > 0 ? triangles : null;
        }

        /// <summary>
        /// The strip without a closing point that repeats its first one.
        /// </summary>
        private static List<double[]> OpenStrip(List<double[]> strip)
        {
            var points = (strip ?? new List<double[]>()).Where(p => p != null && p.Length >= 3).ToList();
            if (points.Count > 1 && points[0].Take(3).SequenceEqual(points[points.Count - 1].Take(3)))
            {
                points.RemoveAt(points.Count - 1);
            }
            return points;
        }

        private static double SignedArea(IList<double[]> polygon)
        {
            double area = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                double[] a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                area += a[0] * b[1] - b[0] * a[1];
            }
            return area / 2;
        }

        private static bool Contains(IList<double[]> polygon, double[] point)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                double[] a = polygon[i], b = polygon[j];
                if ((a[1] > point[1]) != (b[1] > point[1])
                    && point[0] < (b[0] - a[0]) * (point[1] - a[1]) / (b[1] - a[1]) + a[0])
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Joins a hole to the polygon through its nearest pair of points, walking the hole the
        /// other way round, so that the result is one contour.
        /// </summary>
        private static void BridgeHole(List<Tuple<int, int>> polygon, int hole, List<List<double[]>> flat)
        {
            var holePoints = flat[hole];
            int bestHole = 0, bestPolygon = 0;
            double best = double.MaxValue;
            for (int h = 0; h < holePoints.Count; h++)
            {
                for (int p = 0; p < polygon.Count; p++)
                {
                    double[] a = holePoints[h], b = flat[polygon[p].Item1][polygon[p].Item2];
                    double distance = (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]);
                    if (distance < best)
                    {
                        best = distance;
                        bestHole = h;
                        bestPolygon = p;
                    }
                }
            }

            int step = SignedArea(holePoints) > 0 ? -1 : 1;
            var bridge = new List<Tuple<int, int>>();
            for (int k = 0; k <= holePoints.Count; k++)
            {
                int index = ((bestHole + step * k) % holePoints.Count + holePoints.Count) % holePoints.Count;
                bridge.Add(Tuple.Create(hole, index));
            }
            bridge.Add(polygon[bestPolygon]);
            polygon.InsertRange(bestPolygon + 1, bridge);
        }

        /// <summary>
        /// Cuts convex corners with no other point inside off the counter-clockwise polygon until
        /// a triangle is left.
        /// </summary>
        private static void EarClip(List<Tuple<int, int>> polygon, List<List<double[]>> flat, List<List<double[]>> strips, List<double[]> triangles)
        {
            Func<Tuple<int, int>, double[]> at = r => flat[r.Item1][r.Item2];
            int guard = polygon.Count * polygon.Count + 10;
            while (polygon.Count >= 3 && guard-- > 0)
            {
                bool cut = false;
                for (int i = 0; i < polygon.Count && polygon.Count >= 3; i++)
                {
                    var prev = polygon[(i + polygon.Count - 1) % polygon.Count];
                    var cur = polygon[i];
                    var next = polygon[(i + 1) % polygon.Count];
                    double[] a = at(prev), b = at(cur), c = at(next);
                    double cross = (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
                    if (cross <= 0)
                    {
                        continue;
                    }
                    bool empty = true;
                    foreach (var other in polygon)
                    {
                        if (other.Equals(prev) || other.Equals(cur) || other.Equals(next))
                        {
                            continue;
                        }
                        if (Contains(new[] { a, b, c }, at(other)))
                        {
                            empty = false;
                            break;
                        }
                    }
                    if (!empty)
                    {
                        continue;
                    }
                    triangles.Add(strips[prev.Item1][prev.Item2]);
                    triangles.Add(strips[cur.Item1][cur.Item2]);
                    triangles.Add(strips[next.Item1][next.Item2]);
                    polygon.RemoveAt(i);
                    cut = true;
                    break;
                }
                if (!cut)
                {
                    // What is left is degenerate (collinear or crossing); stop rather than loop.
                    break;
                }
            }
        }
    }
}
