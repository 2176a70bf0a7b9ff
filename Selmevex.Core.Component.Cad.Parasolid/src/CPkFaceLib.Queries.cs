using System.Collections.Generic;
using System.Linq;
using PkKernel;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    /// <summary>
    /// Face queries; the edge wrappers call the same members with edge tags.
    /// </summary>
    public partial class CPkFaceLib
    {
        public static string GetName(int inEntityId)
        {
            PkUtil.CheckForError(PK.ENTITY_ask_name(inEntityId, out string name));
            return name;
        }

        public static void SetName(int inEntityId, string inName)
        {
            PkUtil.CheckForError(PK.ENTITY_set_name(inEntityId, inName));
        }

        /// <summary>
        /// Writes the entity's own colour; leaves the values as they are when it has none.
        /// </summary>
        public static void GetColor(int inEntityId, ref float outR, ref float outG, ref float outB)
        {
            if (!PkUtil.CheckForError(PK.ENTITY_ask_colour(inEntityId, out float[] rgb)) && rgb != null)
            {
                outR = rgb[0];
                outG = rgb[1];
                outB = rgb[2];
            }
        }

        public static bool HasColorAttribute(int inEntityId)
        {
            return !PkUtil.CheckForError(PK.ENTITY_ask_colour(inEntityId, out float[] rgb)) && rgb != null;
        }

        /// <summary>
        /// Fills the two vectors with the corners of the entity's box.
        /// </summary>
        public static void GetBoundingBox(int inEntityId, Vector3d outMin, Vector3d outMax)
        {
            CPkBoundingBoxLib.PkBoundingBoxS box = CPkBoundingBoxLib.OfEntity(inEntityId);
            if (box.HasPoints)
            {
                outMin.Set(box.MinX, box.MinY, box.MinZ);
                outMax.Set(box.MaxX, box.MaxY, box.MaxZ);
            }
        }

        public static Vector3d FindExtreme(int inEntityId)
        {
            return PkUtil.Extreme(PkUtil.GetPoints(inEntityId));
        }

        /// <summary>
        /// Writes the centroid into outCentroid and returns the area of a face or the length of an
        /// edge.
        /// </summary>
        public static double GetBoxedCentroid(int inEntityId, Vector3d outCentroid)
        {
            PkUtil.CheckForError(PK.ENTITY_ask_class(inEntityId, out PkClass cls));
            double amount = 0;
            var weighted = new double[3];
            if (cls == PkClass.Edge && !PkUtil.CheckForError(PK.EDGE_ask_ends(inEntityId, out double[] start, out double[] end)))
            {
                amount = PkGeometry.Distance(start, end);
                weighted = PkGeometry.Scale(PkGeometry.Add(start, end), amount / 2);
            }
            else if (cls == PkClass.Face && !PkUtil.CheckForError(PK.FACE_facet(inEntityId, 0, null, out List<double[]> points, out List<int> triangles, out double[] normal)))
            {
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    double[] a = points[triangles[i]], b = points[triangles[i + 1]], c = points[triangles[i + 2]];
                    double area = PkGeometry.Length(PkGeometry.Cross(PkGeometry.Sub(b, a), PkGeometry.Sub(c, a))) / 2;
                    amount += area;
                    weighted = PkGeometry.Add(weighted, PkGeometry.Scale(PkGeometry.Add(PkGeometry.Add(a, b), c), area / 3));
                }
            }

            if (amount > 0)
            {
                outCentroid.Set(weighted[0] / amount, weighted[1] / amount, weighted[2] / amount);
            }

            return amount;
        }

        /// <summary>
        /// A point inside the face (the centre of its first facet) and its (u, v) coordinates in the
        /// face plane, measured from the first loop point.
        /// </summary>
        public static bool GetPointInFace(int inFaceId, Vector3d outPoint, Vector3d outUv)
        {
            if (PkUtil.CheckForError(PK.FACE_facet(inFaceId, 0, null, out List<double[]> points, out List<int> triangles, out double[] normal)) || triangles.Count < 3)
            {
                return false;
            }

            double[] p = PkGeometry.Scale(PkGeometry.Add(PkGeometry.Add(points[triangles[0]], points[triangles[1]]), points[triangles[2]]), 1.0 / 3);
            PK.FACE_ask_loops(inFaceId, out double[][] outer, out double[][][] holes);
            double[] u = PkGeometry.Sub(outer[1], outer[0]);
            u = PkGeometry.Scale(u, 1 / PkGeometry.Length(u));
            double[] v = PkGeometry.Cross(normal, u);
            double[] d = PkGeometry.Sub(p, outer[0]);
            outPoint.Set(p[0], p[1], p[2]);
            outUv.Set(PkGeometry.Dot(d, u), PkGeometry.Dot(d, v), 0);
            return true;
        }

        /// <summary>
        /// The persistent id of the face's edge running between the two points (either way round),
        /// or -1 when the face has none.
        /// </summary>
        public static int FindEdgePidByTwoPoints(int inFaceId, Vector3d p0, Vector3d p1)
        {
            if (PkUtil.CheckForError(PK.TOPOL_ask_body(inFaceId, out int body)))
            {
                return -1;
            }

            double[] a = PkUtil.ToPk(p0), b = PkUtil.ToPk(p1);
            List<double[]> facePoints = PkUtil.GetPoints(inFaceId);
            foreach (int edge in CPkPartLib.GetEdgeIds(body))
            {
                PK.EDGE_ask_ends(edge, out double[] start, out double[] end);
                bool matches = (Near(start, a) && Near(end, b)) || (Near(start, b) && Near(end, a));
                if (matches && facePoints.Any(q => Near(q, start)) && facePoints.Any(q => Near(q, end)))
                {
                    return PkUtil.GetPersistentId(edge);
                }
            }

            return -1;
        }

        private static bool Near(double[] a, double[] b)
        {
            return PkGeometry.Distance(a, b) < 1e-6;
        }
    }
}
