using System.Collections.Generic;
using System.IO;
using System.Linq;
using PkKernel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    public partial class PkUtil
    {
        /// <summary>
        /// Integer attribute that keeps a face's or edge's persistent id through body operations.
        /// </summary>
        public const string SelmevexPersistentIdAttribute = "SELMEVEX_PID";

        /// <summary>
        /// Text attribute carrying the Selmevex id of an entity.
        /// </summary>
        public const string SelmevexIdAttribute = "SELMEVEX_ID";

        /// <summary>
        /// The kernel's last error as "code: message".
        /// </summary>
        public static string GetLastError()
        {
            PK.ERROR_ask_last(out int code, out string message);
            return code + ": " + message;
        }

        /// <summary>
        /// The integer attribute of the entity, or -1 when it has none.
        /// </summary>
        public static int GetIdAttribute(int inEntityId, string inAttribute)
        {
            if (CheckForError(PK.ATTRIB_ask_int(inEntityId, inAttribute, out int value, out bool found)) || !found)
            {
                return -1;
            }

            return value;
        }

        /// <summary>
        /// The Selmevex id text of the entity, or an empty string.
        /// </summary>
        public static string GetSelmevexIdAttribute(int inEntityId)
        {
            CheckForError(PK.ATTRIB_ask_string(inEntityId, SelmevexIdAttribute, out string value));
            return value ?? string.Empty;
        }

        /// <summary>
        /// The attached persistent id when there is one, else the kernel identifier of the entity.
        /// </summary>
        public static int GetPersistentId(int inEntityId)
        {
            int attached = GetIdAttribute(inEntityId, SelmevexPersistentIdAttribute);
            if (attached != -1)
            {
                return attached;
            }

            CheckForError(PK.ENTITY_ask_identifier(inEntityId, out int identifier));
            return identifier;
        }

        /// <summary>
        /// The face or edge of the part with the persistent id, or 0.
        /// </summary>
        public static int LookupParasolidPersistentId(int inPartId, int inPid)
        {
            foreach (int entity in CPkPartLib.GetFaceIds(inPartId).Concat(CPkPartLib.GetEdgeIds(inPartId)))
            {
                if (GetPersistentId(entity) == inPid)
                {
                    return entity;
                }
            }

            return 0;
        }

        /// <summary>
        /// The face of the part with the persistent id, or 0; the faces of a part are read once and
        /// kept in this instance's cache.
        /// </summary>
        public int LookupPersistentId(int inPartId, int inPid)
        {
            if (!pidToFaceCache.TryGetValue(inPartId, out Dictionary<int, int> faces))
            {
                faces = new Dictionary<int, int>();
                foreach (int face in CPkPartLib.GetFaceIds(inPartId))
                {
                    faces[GetPersistentId(face)] = face;
                }

                pidToFaceCache[inPartId] = faces;
            }

            return faces.TryGetValue(inPid, out int faceId) ? faceId : 0;
        }

        /// <summary>
        /// Writes a part or assembly to a transmit file; .x_b and .xmt_bin are written binary. A
        /// version of 0 or less writes the kernel's own version.
        /// </summary>
        public static IOutputArgs SaveToFile(int inPartId, string inFilename, int pkVersionNumber)
        {
            string extension = Path.GetExtension(inFilename).ToLowerInvariant();
            bool binary = extension == ".x_b" || extension == ".xmt_bin";
            int version = pkVersionNumber > 0 ? pkVersionNumber : PK.KernelVersion;
            if (CheckForError(PK.PART_transmit(new[] { inPartId }, inFilename, binary, version)))
            {
                return CoreOutputArgs.Fail("Could not save " + inFilename + ": " + GetLastError());
            }

            return CoreOutputArgs.Succeed();
        }

        public static void SetEntityColor(int inEntityId, float inR, float inG, float inB)
        {
            CheckForError(PK.ENTITY_set_colour(inEntityId, inR, inG, inB));
        }

        /// <summary>
        /// Sets the colour of the body itself; faces with their own colour keep it.
        /// </summary>
        public static void SetPartColor(int inPartId, float inR, float inG, float inB)
        {
            CheckForError(PK.ENTITY_set_colour(inPartId, inR, inG, inB));
        }

        /// <summary>
        /// The points of a body, face or edge: loop points of faces and ends of edges.
        /// </summary>
        internal static List<double[]> GetPoints(int inEntityId)
        {
            var points = new List<double[]>();
            if (CheckForError(PK.ENTITY_ask_class(inEntityId, out PkClass cls)))
            {
                return points;
            }

            if (cls == PkClass.Body)
            {
                CPkPartLib.GetFaceIds(inEntityId).ForEach(f => points.AddRange(GetPoints(f)));
                CPkPartLib.GetEdgeIds(inEntityId).ForEach(e => points.AddRange(GetPoints(e)));
            }
            else if (cls == PkClass.Face && !CheckForError(PK.FACE_ask_loops(inEntityId, out double[][] outer, out double[][][] holes)))
            {
                points.AddRange(outer);
                points.AddRange(holes.SelectMany(h => h));
            }
            else if (cls == PkClass.Edge && !CheckForError(PK.EDGE_ask_ends(inEntityId, out double[] start, out double[] end)))
            {
                points.Add(start);
                points.Add(end);
            }

            return points;
        }

        internal static double[] ToPk(Vector3d v)
        {
            return new[] { v.X, v.Y, v.Z };
        }

        internal static double[] ToPk(Matrix4x4 m)
        {
            return new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
        }

        internal static Matrix4x4 FromPk(double[] a)
        {
            return new Matrix4x4
            {
                M11 = a[0], M12 = a[1], M13 = a[2], M14 = a[3],
                M21 = a[4], M22 = a[5], M23 = a[6], M24 = a[7],
                M31 = a[8], M32 = a[9], M33 = a[10], M34 = a[11],
                M41 = a[12], M42 = a[13], M43 = a[14], M44 = a[15]
            };
        }

        /// <summary>
        /// The point with the greatest X, ties going to the greater Y then Z; null without points.
        /// </summary>
        internal static Vector3d Extreme(IEnumerable<double[]> points)
        {
            double[] best = null;
            foreach (double[] p in points)
            {
                if (best == null || p[0] > best[0] || (p[0] == best[0] && (p[1] > best[1] || (p[1] == best[1] && p[2] > best[2]))))
                {
                    best = p;
                }
            }

            return best == null ? null : new Vector3d(best[0], best[1], best[2]);
        }
    }
}
