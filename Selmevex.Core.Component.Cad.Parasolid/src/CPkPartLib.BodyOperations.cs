using System;
using System.Collections.Generic;
using System.Linq;
using PkKernel;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    public partial class CPkPartLib
    {
        #region topology

        public static List<int> GetFaceIds(int inPartId)
        {
            PkUtil.CheckForError(PK.BODY_ask_faces(inPartId, out int[] faces));
            return new List<int>(faces);
        }

        public static List<int> GetEdgeIds(int inPartId)
        {
            PkUtil.CheckForError(PK.BODY_ask_edges(inPartId, out int[] edges));
            return new List<int>(edges);
        }

        public static string GetName(int inPartId)
        {
            return CPkFaceLib.GetName(inPartId);
        }

        public static void SetName(int inPartId, string inName)
        {
            CPkFaceLib.SetName(inPartId, inName);
        }

        public static void GetColor(int inPartId, ref float outR, ref float outG, ref float outB)
        {
            CPkFaceLib.GetColor(inPartId, ref outR, ref outG, ref outB);
        }

        public static bool HasColorAttribute(int inPartId)
        {
            return CPkFaceLib.HasColorAttribute(inPartId);
        }

        public static void Delete(int inPartId)
        {
            PkUtil.CheckForError(PK.ENTITY_delete(inPartId));
        }

        /// <summary>
        /// Deletes every body and assembly of the session.
        /// </summary>
        public static void ClearAllPartData()
        {
            if (!PkUtil.CheckForError(PK.SESSION_ask_parts(out int[] parts)))
            {
                foreach (int part in parts)
                {
                    PK.ENTITY_delete(part);
                }
            }
        }

        public static int CreateEmptyBody()
        {
            return PkUtil.CheckForError(PK.BODY_create_empty(out int body)) ? -1 : body;
        }

        /// <summary>
        /// Transforms the body in place and returns its id.
        /// </summary>
        public static int ApplyTransform(Matrix4x4 inTransform, int inPartId)
        {
            PkUtil.CheckForError(PK.BODY_transform(inPartId, PkUtil.ToPk(inTransform)));
            return inPartId;
        }

        #endregion

        #region persistent ids and attributes

        /// <summary>
        /// Fixes each face's and edge's current persistent id as an attribute, so it survives
        /// splitting and combining bodies.
        /// </summary>
        public static void AttachSelmevexPersistentIdAttributes(int inPartId)
        {
            foreach (int entity in GetFaceIds(inPartId).Concat(GetEdgeIds(inPartId)))
            {
                PkUtil.CheckForError(PK.ATTRIB_set_int(entity, PkUtil.SelmevexPersistentIdAttribute, PkUtil.GetPersistentId(entity)));
            }
        }

        public static void DetachSelmevexPersistentIdAttributes(int inPartId)
        {
            foreach (int entity in GetFaceIds(inPartId).Concat(GetEdgeIds(inPartId)))
            {
                PkUtil.CheckForError(PK.ATTRIB_delete(entity, PkUtil.SelmevexPersistentIdAttribute));
            }
        }

        /// <summary>
        /// Gives each face and edge an XT_ENTITY_ID attribute equal to its persistent id.
        /// </summary>
        public static void CreateXtEntityIdsFromFaceAndEdgePids(int inPartId)
        {
            foreach (int entity in GetFaceIds(inPartId).Concat(GetEdgeIds(inPartId)))
            {
                PkUtil.CheckForError(PK.ATTRIB_set_int(entity, "XT_ENTITY_ID", PkUtil.GetPersistentId(entity)));
            }
        }

        #endregion

        #region body type and checks

        public static bool IsSolid(int inPartId) => BodyType(inPartId) == PkBodyType.Solid;

        public static bool IsShell(int inPartId) => BodyType(inPartId) == PkBodyType.Sheet;

        public static bool IsWire(int inPartId) => BodyType(inPartId) == PkBodyType.Wire;

        public static bool IsAcorn(int inPartId) => BodyType(inPartId) == PkBodyType.Acorn;

        public static bool IsMinimum(int inPartId) => BodyType(inPartId) == PkBodyType.Minimum;

        public static bool IsGeneral(int inPartId) => BodyType(inPartId) == PkBodyType.General;

        /// <summary>
        /// True for a general body holding both faces and free (wire) edges.
        /// </summary>
        public static bool IsMixedDimension(int inPartId)
        {
            return IsGeneral(inPartId) && GetFaceIds(inPartId).Count > 0 && GetEdgeIds(inPartId).Any(e => EdgeUses(inPartId, e) == 0);
        }

        /// <summary>
        /// True for a general body, or when an edge bounds more than two faces.
        /// </summary>
        public static bool IsNonManifold(int inPartId)
        {
            return IsGeneral(inPartId) || GetEdgeIds(inPartId).Any(e => EdgeUses(inPartId, e) > 2);
        }

        public static int GetNumberOfRegions(int inPartId)
        {
            PkUtil.CheckForError(PK.BODY_ask_regions(inPartId, out int regions, out int solidRegions));
            return regions;
        }

        public static int GetNumberOfSolidRegions(int inPartId)
        {
            PkUtil.CheckForError(PK.BODY_ask_regions(inPartId, out int regions, out int solidRegions));
            return solidRegions;
        }

        /// <summary>
        /// A sheet that closes around a volume becomes a solid; inward-facing shells are turned
        /// over first. Open sheets stay as they are.
        /// </summary>
        public static void ChangeBodyTypeToSolid(int inPartId)
        {
            if (!IsShell(inPartId) || GetNumberOfRegions(inPartId) < 2)
            {
                return;
            }

            if (GetNumberOfSolidRegions(inPartId) == 0)
            {
                PkUtil.CheckForError(PK.BODY_reverse(inPartId));
            }

            PkUtil.CheckForError(PK.BODY_set_type(inPartId, PkBodyType.Solid));
        }

        /// <summary>
        /// Turns the body's faces over, making its solid region a void.
        /// </summary>
        public static void MakeVoidShell(int inPartId)
        {
            PkUtil.CheckForError(PK.BODY_reverse(inPartId));
        }

        /// <summary>
        /// The body's own data hangs together: every face and edge is readable and its type fits
        /// its content (a wire has no faces, a sheet or solid has some).
        /// </summary>
        public static bool PassesCorruptionChecks(int inPartId)
        {
            if (PK.BODY_ask_type(inPartId, out PkBodyType type) != PK.NoErrors)
            {
                return false;
            }

            List<int> faces = GetFaceIds(inPartId);
            if (faces.Any(f => PK.FACE_ask_loops(f, out double[][] outer, out double[][][] holes) != PK.NoErrors) ||
                GetEdgeIds(inPartId).Any(e => PK.EDGE_ask_ends(e, out double[] s, out double[] t) != PK.NoErrors))
            {
                return false;
            }

            return type == PkBodyType.Wire ? faces.Count == 0 : (type != PkBodyType.Sheet && type != PkBodyType.Solid) || faces.Count > 0;
        }

        /// <summary>
        /// The kernel's body check finds no fault.
        /// </summary>
        public static bool PassesGeometryChecks(int inPartId)
        {
            if (PkUtil.CheckForError(PK.BODY_check(inPartId, out string[] faults)))
            {
                return false;
            }

            foreach (string fault in faults)
            {
                Console.WriteLine("Geometry check: " + fault);
            }

            return faults.Length == 0;
        }

        #endregion

        #region geometry

        public static CPkBoundingBoxLib.PkBoundingBoxS GetBoundingBox(int inPartId)
        {
            return CPkBoundingBoxLib.OfEntity(inPartId);
        }

        public static Vector3d FindExtreme(int inPartId)
        {
            return PkUtil.Extreme(PkUtil.GetPoints(inPartId));
        }

        /// <summary>
        /// Writes the area-weighted centroid of the faces (length-weighted of the edges for a
        /// wire) into outCentroid and returns the total area (or length).
        /// </summary>
        public static double GetBoxedCentroid(int inPartId, Vector3d outCentroid)
        {
            List<int> entities = GetFaceIds(inPartId);
            if (entities.Count == 0)
            {
                entities = GetEdgeIds(inPartId);
            }

            double total = 0;
            var weighted = new Vector3d();
            foreach (int entity in entities)
            {
                var centroid = new Vector3d();
                double amount = CPkFaceLib.GetBoxedCentroid(entity, centroid);
                total += amount;
                weighted.AddInPlace(centroid.Scale(amount));
            }

            if (total > 0)
            {
                outCentroid.Set(weighted.Scale(1 / total));
            }

            return total;
        }

        /// <summary>
        /// Mass properties of the body: the volume (area for a sheet) in M44, the centre of
        /// gravity in M41..M43 and the inertia tensor about it, per unit density, in the upper 3x3.
        /// </summary>
        public static Matrix4x4 GetMassProperties(int inPartId)
        {
            var moments = new double[3, 3];
            var first = new double[3];
            double amount = 0;
            bool solid = IsSolid(inPartId);
            foreach (int face in GetFaceIds(inPartId))
            {
                PK.FACE_facet(face, 0, null, out List<double[]> points, out List<int> triangles, out double[] normal);
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    double[] a = points[triangles[i]], b = points[triangles[i + 1]], c = points[triangles[i + 2]];
                    // Solids: signed tetrahedra against the origin; sheets: the triangles themselves.
                    double weight = solid
                        ? PkGeometry.Dot(a, PkGeometry.Cross(b, c)) / 6
                        : PkGeometry.Length(PkGeometry.Cross(PkGeometry.Sub(b, a), PkGeometry.Sub(c, a))) / 2;
                    double[][] corners = solid ? new[] { new double[3], a, b, c } : new[] { a, b, c };
                    double divisor = solid ? 20 : 12;
                    amount += weight;
                    var sum = new double[3];
                    foreach (double[] p in corners)
                    {
                        sum = PkGeometry.Add(sum, p);
                    }

                    first = PkGeometry.Add(first, PkGeometry.Scale(sum, weight / corners.Length));
                    for (int r = 0; r < 3; r++)
                    {
                        for (int s = 0; s < 3; s++)
                        {
                            double term = sum[r] * sum[s];
                            foreach (double[] p in corners)
                            {
                                term += p[r] * p[s];
                            }

                            moments[r, s] += weight * term / divisor;
                        }
                    }
                }
            }

            var result = new Matrix4x4();
            if (Math.Abs(amount) < 1e-12)
            {
                result.M44 = 0;
                return result;
            }

            double[] centre = PkGeometry.Scale(first, 1 / amount);
            var covariance = new double[3, 3];
            for (int r = 0; r < 3; r++)
            {
                for (int s = 0; s < 3; s++)
                {
                    covariance[r, s] = moments[r, s] - amount * centre[r] * centre[s];
                }
            }

            double trace = covariance[0, 0] + covariance[1, 1] + covariance[2, 2];
            result.M11 = trace - covariance[0, 0];
            result.M22 = trace - covariance[1, 1];
            result.M33 = trace - covariance[2, 2];
            result.M12 = result.M21 = -covariance[0, 1];
            result.M13 = result.M31 = -covariance[0, 2];
            result.M23 = result.M32 = -covariance[1, 2];
            result.M41 = centre[0];
            result.M42 = centre[1];
            result.M43 = centre[2];
            result.M44 = amount;
            return result;
        }

        /// <summary>
        /// The shortest distance from the point to the body's facets and edges.
        /// </summary>
        public static double ClosestDistanceFromPoint(int inPartId, Vector3d inPoint)
        {
            double[] q = PkUtil.ToPk(inPoint);
            double best = double.MaxValue;
            foreach (int face in GetFaceIds(inPartId))
            {
                PK.FACE_facet(face, 0, null, out List<double[]> points, out List<int> triangles, out double[] normal);
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    best = Math.Min(best, DistanceToTriangle(q, points[triangles[i]], points[triangles[i + 1]], points[triangles[i + 2]]));
                }
            }

            foreach (int edge in GetEdgeIds(inPartId))
            {
                PK.EDGE_ask_ends(edge, out double[] start, out double[] end);
                best = Math.Min(best, DistanceToSegment(q, start, end));
            }

            return best;
        }

        #endregion

        #region body operations

        /// <summary>
        /// Places the atomic part by the transform and merges it into the combo part; the atomic
        /// part is used up.
        /// </summary>
        public static void CombineDisjointBodiesInComboPart(int inComboPartId, Matrix4x4 inAtomicTransform, int inAtomicPartId)
        {
            ApplyTransform(inAtomicTransform, inAtomicPartId);
            PkUtil.CheckForError(PK.BODY_unite(inComboPartId, new[] { inAtomicPartId }));
        }

        /// <summary>
        /// Merges the bodies into the first one (the others are used up) and returns it; with
        /// inDeleteRedundant, repeated and degenerate edges are removed afterwards. 0 for no bodies.
        /// </summary>
        public static int CombineDisjointBodiesInSamePart(List<int> inPartIds, bool inDeleteRedundant)
        {
            if (inPartIds.Count == 0)
            {
                return 0;
            }

            int target = inPartIds[0];
            if (inPartIds.Count > 1 && PkUtil.CheckForError(PK.BODY_unite(target, inPartIds.Skip(1).ToArray())))
            {
                return 0;
            }

            if (inDeleteRedundant)
            {
                PkUtil.CheckForError(PK.TOPOL_delete_redundant(target));
            }

            return target;
        }

        /// <summary>
        /// Splits the body into its connected pieces, the original body first.
        /// </summary>
        public static List<int> DisjoinBodies(int inPartId)
        {
            PkUtil.CheckForError(PK.BODY_disjoin(inPartId, out int[] bodies));
            return new List<int>(bodies);
        }

        /// <summary>
        /// Splits the body into connected pieces and types each by its content: a closed piece is a
        /// solid, one with faces a sheet, one with only edges a wire.
        /// </summary>
        public static List<int> ManifoldBodies(int inPartId)
        {
            List<int> bodies = DisjoinBodies(inPartId);
            foreach (int body in bodies)
            {
                PkBodyType type = GetFaceIds(body).Count == 0
                    ? (GetEdgeIds(body).Count == 0 ? PkBodyType.Empty : PkBodyType.Wire)
                    : (GetNumberOfRegions(body) > 1 ? PkBodyType.Solid : PkBodyType.Sheet);
                PkUtil.CheckForError(PK.BODY_set_type(body, type));
            }

            return bodies;
        }

        /// <summary>
        /// A sheet copy of the body without the faces whose persistent ids are excluded; -1 when
        /// nothing would be left.
        /// </summary>
        public static int ConvertToSheet(int inPartId, List<int> inExcludedFacePids)
        {
            if (PkUtil.CheckForError(PK.BODY_copy(inPartId, out int sheet)))
            {
                return -1;
            }

            foreach (int face in GetFaceIds(sheet).Where(f => inExcludedFacePids.Contains(PkUtil.GetPersistentId(f))))
            {
                PkUtil.CheckForError(PK.ENTITY_delete(face));
            }

            if (GetFaceIds(sheet).Count == 0)
            {
                PK.ENTITY_delete(sheet);
                return -1;
            }

            PkUtil.CheckForError(PK.BODY_set_type(sheet, PkBodyType.Sheet));
            return sheet;
        }

        /// <summary>
        /// Deletes the faces with the persistent ids; a solid opened that way becomes a sheet.
        /// False when a face could not be deleted.
        /// </summary>
        public static bool CullFaces(int inPartId, List<int> inFacePids)
        {
            bool ok = true;
            foreach (int face in GetFaceIds(inPartId).Where(f => inFacePids.Contains(PkUtil.GetPersistentId(f))).ToList())
            {
                ok &= !PkUtil.CheckForError(PK.ENTITY_delete(face));
            }

            if (IsSolid(inPartId) && GetNumberOfRegions(inPartId) < 2)
            {
                PkUtil.CheckForError(PK.BODY_set_type(inPartId, PkBodyType.Sheet));
            }

            return ok;
        }

        /// <summary>
        /// Counts the convex holes narrower than the diameter, in the listed faces (all faces when
        /// the list is empty); outLoopIds gets the face holding each one.
        /// </summary>
        public static int FindConvexInnerLoops(int inPartId, double inDiameter, List<int> inFaceIds, List<int> outLoopIds)
        {
            foreach (int face in inFaceIds.Count > 0 ? inFaceIds : GetFaceIds(inPartId))
            {
                if (PkUtil.CheckForError(PK.FACE_ask_loops(face, out double[][] outer, out double[][][] holes)))
                {
                    continue;
                }

                outLoopIds.AddRange(holes.Where(h => IsSmallConvex(h, inDiameter)).Select(h => face));
            }

            return outLoopIds.Count;
        }

        /// <summary>
        /// One pass filling the convex holes narrower than the diameter; returns the part id when
        /// a hole was filled, 0 when none was left.
        /// </summary>
        public static int DeleteConvexInnerLoopsRepetitively(int inPartId, double inDiameter)
        {
            bool removed = false;
            foreach (int face in GetFaceIds(inPartId))
            {
                PK.FACE_ask_loops(face, out double[][] outer, out double[][][] holes);
                for (int i = holes.Length - 1; i >= 0; i--)
                {
                    if (IsSmallConvex(holes[i], inDiameter) && !PkUtil.CheckForError(PK.FACE_delete_hole(face, i)))
                    {
                        removed = true;
                    }
                }
            }

            return removed ? inPartId : 0;
        }

        #endregion

        #region transmit

        /// <summary>
        /// The body as a binary transmit stream.
        /// </summary>
        public static byte[] GetBrepData(int inPartId, out int outDataSize)
        {
            outDataSize = 0;
            if (PkUtil.CheckForError(PK.PART_transmit_b(new[] { inPartId }, true, PK.KernelVersion, out byte[] data)))
            {
                return null;
            }

            outDataSize = data.Length;
            return data;
        }

        /// <summary>
        /// Reads a body from a transmit stream (text or binary); an assembly is flattened into one
        /// body. 0 when the stream holds no body.
        /// </summary>
        public static int ReadFromBrepData(byte[] inBrepData, int inDataSize, Selmevex.Core.Framework.Utility.Math.EParasolidFormatType inFormatType)
        {
            if (inBrepData == null || inDataSize <= 0)
            {
                return 0;
            }

            byte[] data = inBrepData.Length == inDataSize ? inBrepData : inBrepData.Take(inDataSize).ToArray();
            if (PkUtil.CheckForError(PK.PART_receive_b(data, out int[] parts)) || parts.Length == 0)
            {
                return 0;
            }

            PK.ENTITY_ask_class(parts[0], out PkClass cls);
            return cls == PkClass.Body ? parts[0] : Math.Max(0, CPkAssemblyLib.ConvertAssemblyToPart(parts[0]));
        }

        #endregion

        #region private helpers

        private static PkBodyType BodyType(int inPartId)
        {
            PkUtil.CheckForError(PK.BODY_ask_type(inPartId, out PkBodyType type));
            return type;
        }

        /// <summary>
        /// How many face loop sides of the body run along the edge.
        /// </summary>
        private static int EdgeUses(int inPartId, int inEdgeId)
        {
            PK.EDGE_ask_ends(inEdgeId, out double[] start, out double[] end);
            int uses = 0;
            foreach (int face in GetFaceIds(inPartId))
            {
                PK.FACE_ask_loops(face, out double[][] outer, out double[][][] holes);
                foreach (double[][] loop in new[] { outer }.Concat(holes))
                {
                    for (int i = 0; i < loop.Length; i++)
                    {
                        double[] s = loop[i], t = loop[(i + 1) % loop.Length];
                        if ((Near(s, start) && Near(t, end)) || (Near(s, end) && Near(t, start)))
                        {
                            uses++;
                        }
                    }
                }
            }

            return uses;
        }

        private static bool Near(double[] a, double[] b) => PkGeometry.Distance(a, b) < 1e-9;

        private static bool IsSmallConvex(double[][] loop, double inDiameter)
        {
            return PkGeometry.IsConvex(loop) && PkGeometry.Diameter(loop) < inDiameter;
        }

        private static double DistanceToSegment(double[] q, double[] a, double[] b)
        {
            double[] ab = PkGeometry.Sub(b, a);
            double length = PkGeometry.Dot(ab, ab);
            double t = length > 0 ? Math.Max(0, Math.Min(1, PkGeometry.Dot(PkGeometry.Sub(q, a), ab) / length)) : 0;
            return PkGeometry.Distance(q, PkGeometry.Add(a, PkGeometry.Scale(ab, t)));
        }

        private static double DistanceToTriangle(double[] q, double[] a, double[] b, double[] c)
        {
            double[] n = PkGeometry.Cross(PkGeometry.Sub(b, a), PkGeometry.Sub(c, a));
            double length = PkGeometry.Length(n);
            if (length > 0)
            {
                n = PkGeometry.Scale(n, 1 / length);
                double height = PkGeometry.Dot(PkGeometry.Sub(q, a), n);
                double[] p = PkGeometry.Sub(q, PkGeometry.Scale(n, height));
                bool inside = PkGeometry.Dot(PkGeometry.Cross(PkGeometry.Sub(b, a), PkGeometry.Sub(p, a)), n) >= 0 &&
                              PkGeometry.Dot(PkGeometry.Cross(PkGeometry.Sub(c, b), PkGeometry.Sub(p, b)), n) >= 0 &&
                              PkGeometry.Dot(PkGeometry.Cross(PkGeometry.Sub(a, c), PkGeometry.Sub(p, c)), n) >= 0;
                if (inside)
                {
                    return Math.Abs(height);
                }
            }

            return Math.Min(DistanceToSegment(q, a, b), Math.Min(DistanceToSegment(q, b, c), DistanceToSegment(q, c, a)));
        }

        #endregion
    }
}
