// Stand-in for the geometry kernel's evaluators and facetter (part of the PK_ C interface):
// polygon normals, areas, triangulation of planar faces with holes, clipping and transforms.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PkKernel
{
    /// <summary>Plain vector and polygon arithmetic on double[3] points.</summary>
    public static class PkGeometry
    {
        public static double[] Identity()
        {
            return new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        }

        /// <summary>Row-vector transform: p' = p * M, translation in elements 12..14.</summary>
        public static double[] Apply(double[] m, double[] p)
        {
            double w = p[0] * m[3] + p[1] * m[7] + p[2] * m[11] + m[15];
            var r = new[]
            {
                p[0] * m[0] + p[1] * m[4] + p[2] * m[8] + m[12],
                p[0] * m[1] + p[1] * m[5] + p[2] * m[9] + m[13],
                p[0] * m[2] + p[1] * m[6] + p[2] * m[10] + m[14]
            };
            if (w != 0 && w != 1)
            {
                r[0] /= w;
                r[1] /= w;
                r[2] /= w;
            }

            return r;
        }

        public static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        public static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };

        public static double[] Scale(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };

        public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        public static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        public static double Length(double[] a) => Math.Sqrt(Dot(a, a));

        public static double Distance(double[] a, double[] b) => Length(Sub(a, b));

        /// <summary>Newell's area vector of a loop: its length is twice the area, its direction the normal.</summary>
        public static double[] AreaVector(IList<double[]> loop)
        {
            var n = new double[3];
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                n[0] += (a[1] - b[1]) * (a[2] + b[2]);
                n[1] += (a[2] - b[2]) * (a[0] + b[0]);
                n[2] += (a[0] - b[0]) * (a[1] + b[1]);
            }

            return n;
        }

        public static double[] Normal(IList<double[]> loop)
        {
            var n = AreaVector(loop);
            double len = Length(n);
            return len > 0 ? Scale(n, 1 / len) : new double[] { 0, 0, 1 };
        }

        public static double LoopArea(IList<double[]> loop) => Length(AreaVector(loop)) / 2;

        public static double[] Centroid(IList<double[]> points)
        {
            var c = new double[3];
            foreach (var p in points)
            {
                c = Add(c, p);
            }

            return points.Count == 0 ? c : Scale(c, 1.0 / points.Count);
        }

        /// <summary>Largest distance between two points of a loop.</summary>
        public static double Diameter(IList<double[]> loop)
        {
            double d = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                for (int j = i + 1; j < loop.Count; j++)
                {
                    d = Math.Max(d, Distance(loop[i], loop[j]));
                }
            }

            return d;
        }

        /// <summary>True when every turn of the loop bends the same way about the normal.</summary>
        public static bool IsConvex(IList<double[]> loop)
        {
            var n = AreaVector(loop);
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % loop.Count];
                var c = loop[(i + 2) % loop.Count];
                if (Dot(Cross(Sub(b, a), Sub(c, b)), n) < -1e-12)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Triangulates a planar loop with holes: holes are bridged into the outer loop, then ears
        /// are clipped. Returns the points used and index triples into them.
        /// </summary>
        public static List<double[]> Triangulate(List<double[]> outer, List<List<double[]>> holes, List<int> triangles)
        {
            // This stub handles only flat polygonal loops, which it projects onto the plane
            // spanned by u and v before bridging holes and clipping ears. The kernel's facetter
            // also meshes curved faces and works to chord and angle tolerances.
            var normal = Normal(outer);
            var u = Math.Abs(normal[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
            u = Cross(normal, u);
            u = Scale(u, 1 / Length(u));
            var v = Cross(normal, u);

            var points = new List<double[]>(outer);
            var ring = Enumerable.Range(0, outer.Count).ToList();
            foreach (var hole in holes.OrderByDescending(h => h.Max(p => Dot(p, u))))
            {
                // The hole runs opposite to the outer loop; bridge from its rightmost point to the
                // nearest visible ring point.
                var h = Dot(AreaVector(hole), normal) > 0 ? hole.AsEnumerable().Reverse().ToList() : hole;
                int start = points.Count;
                points.AddRange(h);
                int right = Enumerable.Range(0, h.Count).OrderByDescending(i => Dot(h[i], u)).First();
                int best = 0;
                double bestDistance = double.MaxValue;
                for (int r = 0; r < ring.Count; r++)
                {
                    double d = Distance(points[ring[r]], h[right]);
                    if (d < bestDistance && !CrossesRing(points, ring, points[ring[r]], h[right], u, v))
                    {
                        bestDistance = d;
                        best = r;
                    }
                }

                var insert = new List<int>();
                for (int k = 0; k <= h.Count; k++)
                {
                    insert.Add(start + (right + k) % h.Count);
                }

                insert.Add(ring[best]);
                ring.InsertRange(best + 1, insert);
            }

            var work = new List<int>(ring);
            int guard = work.Count * work.Count + 10;
            while (work.Count > 3 && guard-- > 0)
            {
                bool clipped = false;
                for (int i = 0; i < work.Count; i++)
                {
                    int a = work[(i + work.Count - 1) % work.Count], b = work[i], c = work[(i + 1) % work.Count];
                    if (IsEar(points, work, a, b, c, normal))
                    {
                        triangles.AddRange(new[] { a, b, c });
                        work.RemoveAt(i);
                        clipped = true;
                        break;
                    }
                }

                if (!clipped)
                {
                    // Degenerate remainder: fan it so no area is lost.
                    for (int i = 1; i + 1 < work.Count; i++)
                    {
                        triangles.AddRange(new[] { work[0], work[i], work[i + 1] });
                    }

                    work.Clear();
                }
            }

            if (work.Count == 3)
            {
                triangles.AddRange(work);
            }

            return points;
        }

        private static bool CrossesRing(List<double[]> points, List<int> ring, double[] p, double[] q, double[] u, double[] v)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                var a = points[ring[i]];
                var b = points[ring[(i + 1) % ring.Count]];
                if (a == p || b == p)
                {
                    continue;
                }

                if (SegmentsCross(Flat(p, u, v), Flat(q, u, v), Flat(a, u, v), Flat(b, u, v)))
                {
                    return true;
                }
            }

            return false;
        }

        private static double[] Flat(double[] p, double[] u, double[] v) => new[] { Dot(p, u), Dot(p, v) };

        private static bool SegmentsCross(double[] p, double[] q, double[] a, double[] b)
        {
            double Side(double[] o, double[] s, double[] t) => (s[0] - o[0]) * (t[1] - o[1]) - (s[1] - o[1]) * (t[0] - o[0]);
            double d1 = Side(a, b, p), d2 = Side(a, b, q), d3 = Side(p, q, a), d4 = Side(p, q, b);
            return d1 * d2 < 0 && d3 * d4 < 0;
        }

        private static bool IsEar(List<double[]> points, List<int> work, int a, int b, int c, double[] normal)
        {
            var pa = points[a];
            var pb = points[b];
            var pc = points[c];
            if (Dot(Cross(Sub(pb, pa), Sub(pc, pb)), normal) <= 1e-14)
            {
                return false;
            }

            foreach (int k in work)
            {
                if (k == a || k == b || k == c || points[k] == pa || points[k] == pb || points[k] == pc)
                {
                    continue;
                }

                var p = points[k];
                if (Dot(Cross(Sub(pb, pa), Sub(p, pa)), normal) >= 0 &&
                    Dot(Cross(Sub(pc, pb), Sub(p, pb)), normal) >= 0 &&
                    Dot(Cross(Sub(pa, pc), Sub(p, pc)), normal) >= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Keeps the part of a polygon on the side a plane's normal points away from.</summary>
        public static List<double[]> ClipBelow(List<double[]> polygon, double[] planePoint, double[] planeNormal)
        {
            var result = new List<double[]>();
            for (int i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                double da = Dot(Sub(a, planePoint), planeNormal);
                double db = Dot(Sub(b, planePoint), planeNormal);
                if (da <= 0)
                {
                    result.Add(a);
                }

                if ((da < 0 && db > 0) || (da > 0 && db < 0))
                {
                    double t = da / (da - db);
                    result.Add(Add(a, Scale(Sub(b, a), t)));
                }
            }

            return result;
        }
    }
}
