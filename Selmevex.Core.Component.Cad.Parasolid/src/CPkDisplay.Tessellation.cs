/*
 * Turns kernel bodies into display data. Both face-tessellation entry points go through Facet,
 * which asks the kernel to facet each face, optionally trimmed by clipping planes, and appends
 * positions, one normal per face and three-vertex strips to the caller's mesh. Positions are
 * merged by their exact coordinates, either within each face or across the whole body.
 * GeneratePolylineTessellations draws each edge as one straight segment between its ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PkKernel;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    /// <summary>
    /// Facets bodies into part meshes and wire bodies into polylines. The stand-in kernel's faces
    /// are planar, so chord height and angle cannot refine them; the step size splits facets.
    /// </summary>
    public partial class CPkDisplay
    {
        /// <summary>
        /// Incremented for every tessellation, so each mesh gets a newer time stamp.
        /// </summary>
        private static int s_timeStamp;

        public static IOutputArgs GenerateFaceTessellations(int inPartId, double inAngle, double inChordHeight, double inMaxStepSize, double inBoundingBoxSize,
                                                            IPartMesh outMesh, ref uint outTimeStamp, ref bool outIsDoubleSided)
        {
            // No clipping planes are passed, and positions are merged only within each face, never
            // across faces.
            return Facet(inPartId, null, inMaxStepSize, outMesh, ref outTimeStamp, ref outIsDoubleSided, false);
        }

        /// <summary>
        /// As GenerateFaceTessellations, with the facets trimmed by the planes: each plane keeps
        /// what lies against its normal. With joinVertexData, equal positions are shared across
        /// faces.
        /// </summary>
        public static IOutputArgs GenerateFaceTessellationsAfterTrimming(int inPartId, IList<Plane3d> inClippingPlanes, double inAngle, double inChordHeight, double inMaxStepSize,
                                                                         double inBoundingBoxSize, IPartMesh outMesh, ref uint outTimeStamp, ref bool outIsDoubleSided, bool joinVertexData)
        {
            // Each plane becomes a pair of kernel arrays, the point on it first and then its
            // normal; a null list means no trimming.
            var planes = (inClippingPlanes ?? new List<Plane3d>())
                .Select(p => new[] { PkUtil.ToPk(p.PointOnPlane), PkUtil.ToPk(p.NormalVector) }).ToList();
            return Facet(inPartId, planes, inMaxStepSize, outMesh, ref outTimeStamp, ref outIsDoubleSided, joinVertexData);
        }

        /// <summary>
        /// One line group per edge of the body, in the body's colour (grey without one).
        /// </summary>
        public static IPrimitives GeneratePolylineTessellations(int inBodyId)
        {
            var primitives = new Primitives();
            float r = 0.6f, g = 0.6f, b = 0.6f;
            CPkPartLib.GetColor(inBodyId, ref r, ref g, ref b);
            // All edges share one group, but each edge adds its own index list of two vertices, so
            // a curved edge is drawn as a single chord from start to end.
            var group = new PrimitiveGroup(PrimitiveType.LineStrip, new Color4f(r, g, b));
            foreach (int edge in CPkPartLib.GetEdgeIds(inBodyId))
            {
                // An edge whose ends cannot be read is skipped and the rest are still drawn.
                if (PkUtil.CheckForError(PK.EDGE_ask_ends(edge, out double[] start, out double[] end)))
                {
                    continue;
                }

                var indices = new List<int>
                {
                    primitives.AddVertex(new Vector3d(start[0], start[1], start[2])),
                    primitives.AddVertex(new Vector3d(end[0], end[1], end[2]))
                };
                primitives.AddVertexIndexList(group, indices);
            }

            return primitives;
        }

        private static IOutputArgs Facet(int inPartId, IList<double[][]> inPlanes, double inMaxStepSize, IPartMesh outMesh,
                                         ref uint outTimeStamp, ref bool outIsDoubleSided, bool joinVertexData)
        {
            // The body type is read first so that an unknown body fails before anything is added
            // to the mesh, and it later decides whether the mesh is double-sided.
            if (PkUtil.CheckForError(PK.BODY_ask_type(inPartId, out PkBodyType type)))
            {
                return CoreOutputArgs.Fail("Could not tessellate part " + inPartId + ": " + PkUtil.GetLastError());
            }

            var shared = new Dictionary<string, int>();
            foreach (int face in CPkPartLib.GetFaceIds(inPartId))
            {
                // A face that cannot be faceted ends the call at once; faces handled before it
                // stay in outMesh.
                if (PkUtil.CheckForError(PK.FACE_facet(face, inMaxStepSize, inPlanes, out List<double[]> points, out List<int> triangles, out double[] normal)))
                {
                    return CoreOutputArgs.Fail("Could not tessellate face " + face + ": " + PkUtil.GetLastError());
                }

                var meshFace = new TriStripFace { FacePid = PkUtil.GetPersistentId(face) };
                // The -1 start lets the colour check below tell a face with a colour from one
                // without: a colour attribute is recorded only when GetColor sets r to 0 or more.
                float r = -1, g = -1, b = -1;
                CPkFaceLib.GetColor(face, ref r, ref g, ref b);
                meshFace.HasColorAttribute = r >= 0;
                meshFace.Color = r >= 0 ? new Color4f(r, g, b) : Color4f.DefaultColor;

                // The kernel returns one normal per face, so it is stored once and every vertex of
                // this face points to that index.
                int normalIndex = outMesh.NormalList.Count;
                outMesh.NormalList.Add(new Coords3f(normal[0], normal[1], normal[2]));
                // With joinVertexData the dictionary lives for the whole body, so a corner shared
                // by two faces gets one position; otherwise each face starts a fresh dictionary.
                var positions = joinVertexData ? shared : new Dictionary<string, int>();
                // triangles holds three point indices per triangle, so each step of 3 makes one
                // strip of exactly three vertices.
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    var strip = new TriStrip();
                    for (int k = 0; k < 3; k++)
                    {
                        double[] p = points[triangles[i + k]];
                        // Coordinates are written in round-trip form, so only identical doubles
                        // merge; the point (1, 0, 0.5) gives the key "1,0,0.5", and two points
                        // that differ in the last bit stay apart.
                        string key = string.Join(",", p.Select(c => c.ToString("R")));
                        if (!positions.TryGetValue(key, out int position))
                        {
                            position = outMesh.PositionList.Count;
                            outMesh.PositionList.Add(new Coords3f(p[0], p[1], p[2]));
                            positions[key] = position;
                        }

                        // Each triangle corner gets a new vertex even when its position is shared;
                        // Vertex2PositionMap and Vertex2NormalMap grow together, so a vertex index
                        // picks its entry in both.
                        strip.vertexList.Add(outMesh.Vertex2PositionMap.Count);
                        outMesh.Vertex2PositionMap.Add(position);
                        outMesh.Vertex2NormalMap.Add(normalIndex);
                    }

                    meshFace.StripData.Add(strip);
                }

                outMesh.TriStripFaceList.Add(meshFace);
            }

            // Interlocked keeps the stamps distinct when bodies are tessellated on several threads
            // at once.
            outTimeStamp = (uint)Interlocked.Increment(ref s_timeStamp);
            // Only solids enclose their material; sheets are seen from both sides.
            outIsDoubleSided = type != PkBodyType.Solid;
            return CoreOutputArgs.Succeed();
        }
    }
}
