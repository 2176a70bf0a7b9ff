/*
 * Static helpers keyed by part id that mostly forward to PkUtil, CPkDisplay and kernel routines.
 * They map face and edge ids to persistent or XT entity ids, save and color parts, and size
 * tessellations by the part's bounding box. Convex inner loop removal goes through
 * CPkGeneralCavity, which for regular parts calls back into DeleteConvexInnerLoopsOnRegularPart.
 * That method repeats the kernel deletion while it keeps reporting the part id.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Component.Cad.Framework;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using System.Runtime.InteropServices;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework;

namespace Selmevex.Core.Component.Cad.Parasolid
{
    [Serializable]
    public partial class CPkPartLib
    {
        #region CPkPartLib Members
        /// <summary>
        /// Holds one persistent id per face, in GetFaceIds order, so entry i belongs to face i.
        /// </summary>
        public static List<int> GetFacePersistentIds(int inPartId)
        {
            List<int> outFaceIds = new List<int>();

            List<int> faceIds = GetFaceIds(inPartId);
            for (int i = 0; i < faceIds.Count; i++)
            {
                int pid = PkUtil.GetPersistentId(faceIds[i]);
                outFaceIds.Add(pid);
            }

            return outFaceIds;
        }

        /// <summary>
        /// Reads each face's XT_ENTITY_ID integer attribute; the list is presized to the face count
        /// and keeps face order.
        /// </summary>
        public static List<int> GetFaceXTEntityIds(int inPartId)
        {
            List<int> faceIds = GetFaceIds(inPartId);
            List<int> xtEntityIds = new List<int>(faceIds.Count);
            for (int i = 0; i < faceIds.Count; i++)
            {
                int xtEntityId = PkUtil.GetXTEntityId(faceIds[i]);
                xtEntityIds.Add(xtEntityId);
            }

            return xtEntityIds;
        }

        /// <summary>
        /// Same as GetFaceXTEntityIds, but over the part's edges.
        /// </summary>
        public static List<int> GetEdgeXTEntityIds(int inPartId)
        {
            List<int> edgeIds = GetEdgeIds(inPartId);
            List<int> xtEntityIds = new List<int>(edgeIds.Count);
            for(int i = 0; i < edgeIds.Count; i++)
            {
                int xtEntityId = PkUtil.GetXTEntityId(edgeIds[i]);
                xtEntityIds.Add(xtEntityId);
            }

            return xtEntityIds;
        }

        /// <summary>
        /// Edge counterpart of GetFacePersistentIds; entries follow GetEdgeIds order.
        /// </summary>
        public static List<int> GetEdgePersistentIds(int inPartId)
        {
            List<int> outEdgeIds = new List<int>();

            List<int> edgeIds = GetEdgeIds(inPartId);
            for (int i = 0; i < edgeIds.Count; i++)
            {
                int pid = PkUtil.GetPersistentId(edgeIds[i]);
                outEdgeIds.Add(pid);
            }

            return outEdgeIds;
        }

        public static IOutputArgs WriteToFile(int inPartId, String inFilename, int pkVersionNumber)
        {
            return PkUtil.SaveToFile(inPartId, inFilename, pkVersionNumber);
        }

   
        public static void SetColor(int inPartId, float inR, float inG, float inB)
        {
            PkUtil.SetPartColor(inPartId, inR, inG, inB);
        }

       
        /// <summary>
        /// The part's bounding box size travels with the angle, chord height and step tolerances to
        /// CPkDisplay, so every call measures the whole part first. CPkDisplay receives the current
        /// outMesh object; only the time stamp and double-sided flag are passed on by reference.
        /// </summary>
        public static IOutputArgs GenerateFaceTessellationsAfterTrimming(int inPartId, IList<Plane3d> inClippingPlanes, double inAngle, double inChordHeight, double inMaxStepSize, ref IPartMesh outMesh, ref uint outTimeStamp, ref bool outIsDoubleSided, [MarshalAs(UnmanagedType.U1)]bool joinVertexData)
        {
            // we need to get the size of the bounding box for the given part
            CPkBoundingBoxLib.PkBoundingBoxS boundingBox = GetBoundingBox(inPartId);
            double boundingBoxSize = boundingBox.Size();
            return CPkDisplay.GenerateFaceTessellationsAfterTrimming(inPartId, inClippingPlanes, inAngle, inChordHeight, inMaxStepSize, boundingBoxSize, outMesh, ref outTimeStamp, ref outIsDoubleSided, joinVertexData);
        }


        /// <summary>
        /// Untrimmed counterpart with the same bounding-box sizing, but without clipping planes or
        /// the vertex joining flag.
        /// </summary>
        public static IOutputArgs GenerateFaceTessellations(int inPartId, double inAngle, double inChordHeight, double inMaxStepSize, ref PartMesh outMesh, ref uint outTimeStamp, ref bool outIsDoubleSided)
        {
            CPkBoundingBoxLib.PkBoundingBoxS boundingBox = GetBoundingBox(inPartId);
            double boundingBoxSize = boundingBox.Size();
            return CPkDisplay.GenerateFaceTessellations(inPartId, inAngle, inChordHeight, inMaxStepSize, boundingBoxSize, outMesh, ref outTimeStamp, ref outIsDoubleSided);
        }

        public static IPrimitives GeneratePolylineTessellations(int inBodyId)
        {
            
            return CPkDisplay.GeneratePolylineTessellations(inBodyId);
        }

        public static int GetPersistentId(int inEntityId)
        {
            return PkUtil.GetPersistentId(inEntityId);
        }

        public static int LookupParasolidPersistentId(int inPartId, int pid)
        {
            return PkUtil.LookupParasolidPersistentId(inPartId, pid);
        }

        /// <summary>
        /// Returns 0 for any part and face index, in line with the face and edge libraries, which
        /// store no material ids.
        /// </summary>
        public static int GetMaterialIdOnFace(int inPartId, int inFaceIndex)
        {
            return 0;
        }

        /// <summary>
        /// Color faces using the persistent ids.
        /// </summary>
        [return:MarshalAs(UnmanagedType.U1)]
        public static bool ColorFaces(int inPartId, List<int> inFacePids, Color4f color)
        {
            // An empty list returns true at once, before any lookup object is built.
            if (inFacePids.Count == 0)
            {
                return true;
            }

            // A fresh PkUtil, with its own empty pid-to-face cache dictionary, is shared by every
            // lookup in this call.
            PkUtil util = new PkUtil();
            for (int i = 0; i < inFacePids.Count; i++)
            {
                int faceId = util.LookupPersistentId(inPartId, inFacePids[i]);

                // A pid that resolves to 0 is skipped, so unknown pids change no color and the
                // method still returns true.
                if (faceId != 0)
                {
                    PkUtil.SetEntityColor(faceId, color.R, color.G, color.B);
                }
            }

            return true;
        }

        public static List<int> MakeManifoldBodies(int inPartId)
        {
            return CPkPartLib.ManifoldBodies(inPartId);
        }

        public static List<int> MakeDisjointBodies(int inPartId)
        {
            return CPkPartLib.DisjoinBodies(inPartId);
        }

        /// <summary>
        /// The total number of shell regions, including the voids
        /// </summary>
        public static int GetNumberOfShellRegions(int inPartId)
        {
            // The kernel's region count holds the solid regions and the voids alike.
            return GetNumberOfRegions(inPartId);
        }
        /// <summary>
        /// Upgrades the brep data to the latest saved brep version
        /// </summary>
        public static byte[] UpgradeBrepData(int inPartId)
        {
            // GetBrepData fills status, but only the byte array reaches the caller.
            int status = 0;
            return GetBrepData(inPartId, out status);
        }

        /// <summary>
        /// CPkGeneralCavity.RemoveFeature picks the path, so a general part is split into manifold
        /// bodies, each body is cleaned, and the bodies are recombined; inDiameter becomes the size
        /// threshold.
        /// </summary>
        public static int DeleteConvexInnerLoops(int inPartId, double inDiameter)
        {
            CPkGeneralCavity generalCavity = new CPkGeneralCavity();
            return generalCavity.RemoveFeature(inPartId, inDiameter);
        }

        public static int FindNumConvexInnerLoops(int inPartId, double inDiameter)
        {
            // The two empty lists only fill FindConvexInnerLoops' parameters; only its integer
            // result is passed back.
            List<int> dummyInFaceIds = new List<int>();
            List<int> dummyOutLoopIds = new List<int>();
            return CPkPartLib.FindConvexInnerLoops(inPartId, inDiameter, dummyInFaceIds, dummyOutLoopIds);
        }

        /// <summary>
        /// Returns inPartId if at least one pass reported the part id, otherwise 0, which
        /// CPkGeneralFeature reads as no change.
        /// </summary>
        internal static int DeleteConvexInnerLoopsOnRegularPart(int inPartId, double inDiameter)
        {
            bool bRemovedASucessfully = false;
            int numTimesCalled = 0;

            int loopStatus;
            // A pass that returns inPartId counts as a success and allows another pass; any other
            // value ends the loop, and MaxConvexLoopDeletions caps the passes. If the first pass
            // returns another value, the loop ends after one call and the method returns 0. If the
            // first returns inPartId and the second does not, it returns inPartId after two calls.
            do
            {
                loopStatus = CPkPartLib.DeleteConvexInnerLoopsRepetitively(inPartId, inDiameter);
                if (loopStatus == inPartId)
                {
                    bRemovedASucessfully = true;
                }
                numTimesCalled++;
            } while (loopStatus == inPartId && numTimesCalled < NativeMethods.MaxConvexLoopDeletions);
            if (!bRemovedASucessfully)
            {
                return 0;
            }

            return inPartId;
        }
        #endregion
    }
}
