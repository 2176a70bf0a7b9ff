// Stand-in for the add-in's native OpenGL helper (Selmevex.Core.Solidworks.Addin.Support.OpenGL):
// the device that keeps the GD&T annotations' drawing data, draws them over the CAD window on each
// buffer swap and, on a pick swap, returns the annotation under the pick point. The stand-in has no
// screen: it keeps the annotations, the viewport and what the last draw showed, and picks by
// distance in model space.
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.XmlSerializationModel;

namespace Selmevex.Core.Solidworks.Addin.Support
{
    /// <summary>The annotation drawing device.</summary>
    public static class OpenGL
    {
        /// <summary>How far from an annotation, in pixels, a pick still hits it.</summary>
        public const double PickRadiusPixels = 5.0;

        private static readonly Dictionary<int, Primitives> annotations = new Dictionary<int, Primitives>();
        private static readonly HashSet<int> selected = new HashSet<int>();
        /// <summary>The window's viewport; the stand-in has no window, so it is a fixed size.</summary>
        private static readonly int[] viewport = { 0, 0, 1024, 768 };
        private static int[] savedViewport = { 0, 0, 1024, 768 };

        /// <summary>The annotations the last draw showed.</summary>
        public static IList<int> LastDrawn { get; private set; } = new List<int>();

        /// <summary>The number of face triangles the last pick was given.</summary>
        public static int LastPickTriangleCount { get; private set; }

        /// <summary>The selected (highlighted) annotations.</summary>
        public static IEnumerable<int> Selected => selected;

        /// <summary>Keeps the current viewport for ViewportWidth and ViewportHeight.</summary>
        public static void SaveViewport()
        {
            savedViewport = (int[])viewport.Clone();
        }

        public static int ViewportWidth() => savedViewport[2];

        public static int ViewportHeight() => savedViewport[3];

        /// <summary>Forgets all annotations.</summary>
        public static void InitGdtAnnotations()
        {
            annotations.Clear();
            selected.Clear();
            LastDrawn = new List<int>();
        }

        /// <summary>Keeps (or replaces) an annotation's drawing data.</summary>
        public static void AddGdtAnnotation(int annotationId, Primitives primitives)
        {
            annotations[annotationId] = primitives;
        }

        public static void UnselectAllGdtAnnotations()
        {
            selected.Clear();
        }

        /// <summary>
        /// Draws the annotations: all when gdtList is null; else the listed ones when
        /// showAssociatedGdts is set (a view that shows its annotations), the unlisted ones when
        /// not (a view that hides them).
        /// When select is set, the annotation nearest the pick point (x, y, z in model space)
        /// within PickRadiusPixels / dimScale is selected and its id returned; -1 when none.
        /// (vx, vy, vz) is the screen's x direction in model space; faces are the visible faces'
        /// triangles, which a real device draws into the depth buffer before picking.
        /// </summary>
        public static int DrawGDT(bool select, double x, double y, double z, double vx, double vy, double vz, double dimScale,
            List<FaceTriangles> faces, List<int> gdtList, bool showAssociatedGdts)
        {
            var visible = annotations.Keys.Where(id => gdtList == null || gdtList.Contains(id) == showAssociatedGdts).ToList();
            LastDrawn = visible;
            if (!select)
            {
                return -1;
            }
            LastPickTriangleCount = faces == null ? 0 : faces.Sum(f => f.triangleNum);
            double tolerance = dimScale > 0 ? PickRadiusPixels / dimScale : PickRadiusPixels;
            int best = -1;
            double bestDistance = double.MaxValue;
            foreach (int id in visible)
            {
                foreach (var vertex in annotations[id].Vertices)
                {
                    double dx = vertex.X - x, dy = vertex.Y - y, dz = vertex.Z - z;
                    double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (distance <= tolerance && distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = id;
                    }
                }
            }
            if (best > -1)
            {
                selected.Add(best);
            }
            return best;
        }
    }
}
