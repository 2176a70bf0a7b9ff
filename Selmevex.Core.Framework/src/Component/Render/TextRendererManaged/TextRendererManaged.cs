using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Documents;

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
            // The triangles come back as plane points; each maps back to the strip point it came from.
            var points = new Dictionary<(long, long), double[]>();
            var loops = strips.Select(s => s.Select(p =>
            {
                var flat = new CapTool.Vector2(p[u], p[v]);
                points[flat.Key] = p;
                return flat;
            }).ToList()).ToList();
            var triangles = CapTool.Triangulate(loops).SelectMany(triangle => triangle.Select(corner => points[corner.Key])).ToList();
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
    }
}
