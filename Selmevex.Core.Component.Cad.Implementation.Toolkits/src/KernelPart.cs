/*
 * Wraps one Parasolid body, identified by an integer tag held in a KernelId, and passes that tag
 * to the static CPkPartLib, PkUtil or CPkFaceLib helpers for every query or edit. A part is made
 * either from an existing tag or by reading serialized brep bytes into a new body. It also keeps
 * the model, used to restart the session after a failure, and a kernel version number, used when
 * writing files. Operations that replace the body, such as ApplyTransform and
 * RemoveConvexInnerLoops, store the new tag in the same KernelId, and Delete sets it to -1 so
 * IsValid reports false afterwards. Tessellation and the face or loop edits catch any exception,
 * restart the model, log an error, and then either rethrow or return false.
 */
using System.Collections.Generic;
using Selmevex.Core.Component.Cad.Parasolid;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Logging.Documents;
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Toolkits
{
    /// <summary>
    /// Implementation of the interface 'IKernelPart' for use with the Parasolid CAD kernel.
    /// </summary>
    public class KernelPart : IKernelPart
    {
        /// <summary>
        /// Used only to restart the session after a failed kernel call; this is null for a part
        /// built with the parameterless constructor.
        /// </summary>
        private readonly CPkModel pkModel;
        /// <summary>
        /// The reference is readonly, but its Id is rewritten when an operation produces a
        /// replacement body or the part is deleted.
        /// </summary>
        private readonly KernelId brep;
        /// <summary>
        /// The null tag that lookups return when they find nothing.
        /// </summary>
        private const int PK_Entity_null = 0;

        /// <summary>
        /// Version passed to WriteToFile; taken from a default ExportOptions unless options are
        /// supplied.
        /// </summary>
        private readonly int pkVersionNumber;

        #region constructors
        /// <summary>
        /// Leaves brep null; of the members here, only TryGetBrepId copes with that, returning -1.
        /// </summary>
        public KernelPart()
        { }

        /// <summary>
        /// Wraps an existing body tag; no body is created or read.
        /// </summary>
        public KernelPart(CPkModel inModel, IKernelId inBrep)
        {
            pkVersionNumber = ( new ExportOptions() ).PSKernelVersionNumber;
            pkModel = inModel;
            brep    = (KernelId) inBrep;
        }

        public KernelPart(CPkModel inModel, byte[] inBrepData, int inDataSize, EParasolidFormatType inParasolidFormatType)
        {
            pkVersionNumber = ( new ExportOptions() ).PSKernelVersionNumber;
            pkModel = inModel;
            // Reads the byte buffer into a new body in the session and wraps the tag that comes
            // back.
            brep    = ReadFromBrepData( inBrepData, inDataSize, inParasolidFormatType);
        }

        public KernelPart(CPkModel           inModel, IKernelId inBrep,
                          ExportOptions inExportOptions)
        {
            // Same as the tag constructor, but the file-writing version comes from the given
            // options.
            pkVersionNumber = inExportOptions.PSKernelVersionNumber;
            pkModel         = inModel;
            brep            = (KernelId) inBrep;
        }

        public KernelPart(CPkModel           inModel,     byte[] inBrepData, int inDataSize,
                          EParasolidFormatType inParasolidFormatType,
                          ExportOptions inExportOptions)
        {
            pkVersionNumber = inExportOptions.PSKernelVersionNumber;
            pkModel         = inModel;
            brep            = ReadFromBrepData( inBrepData, inDataSize, inParasolidFormatType);
        }
        #endregion

        public void ApplyTransform(Matrix4x4 transform)
        {
            // The library returns the tag of the transformed body, which replaces the stored one
            // so later calls act on it.
            var retVal = CPkPartLib.ApplyTransform(transform, BrepId); 
            brep.Id    = retVal;
        }

        /// <summary>
        ///     Container for the model entity's id.
        /// </summary>
        public int BrepId => brep.Id;

        public int TryGetBrepId()
        {
            // Unlike BrepId, this tolerates a null brep by returning -1, the same value Delete
            // leaves behind.
            return brep == null ? -1 : brep.Id;
        }

        /// <summary>
        ///     Interface implementation.
        ///     Cast to int the more complicated container brepId used by the Cad kernel.
        /// </summary>
        public int Id => BrepId;

        #region operations to outside world

        // component
        public string GetName()
        {
            // Asks the kernel each time; the name is not cached.
            return CPkPartLib.GetName( brep.Id);
        }

        public void SetName(string inName)
        {
            CPkPartLib.SetName( brep.Id, inName);
        }

        public override string ToString()
        {
            // Calls the kernel for the name, so it needs a live tag.
            return $"Part: name = '{GetName()}'";
        }

        /// <summary>
        /// get a list of the kernel edges...
        /// </summary>
        public List<IKernelEdge> GetKernelEdges()
        {
            // The three lists are fetched separately and paired by position. They must be the same
            // length and in the same order, so element i of each describes the same edge; a
            // shorter id list would throw while indexing.
            var edgeIds          = CPkPartLib.GetEdgeIds( brep.Id);
            var persistentIds = CPkPartLib.GetEdgePersistentIds( brep.Id);
            var xtEntityIds   = CPkPartLib.GetEdgeXTEntityIds( brep.Id);
            return edgeIds.Select( (t, index) => new KernelEdge( new KernelId(t), persistentIds[index], xtEntityIds[index]))
                          .Cast<IKernelEdge>()
                          .ToList();
        }

        /// <summary>
        /// get a list of the kernel faces...
        /// </summary>
        public List<IKernelFace> GetKernelFaces()
        {
            // Pairs face tags, persistent ids and XT entity ids by position, with the same
            // equal-length rule as GetKernelEdges.
            var faceIds         = CPkPartLib.GetFaceIds( brep.Id);
            var facePersistedIds = CPkPartLib.GetFacePersistentIds( brep.Id);
            var faceDiskIds      = CPkPartLib.GetFaceXTEntityIds( brep.Id);
            return faceIds.Select( (t,theIndex) => new KernelFace( new KernelId(t), facePersistedIds[theIndex], faceDiskIds[theIndex]))
                          .Cast<IKernelFace>()
                          .ToList();
        }

        public List<int> GetFacePids()
        {
            // Returns the persistent ids alone, without looking up or wrapping the faces.
            return CPkPartLib.GetFacePersistentIds( brep.Id);
        }

        public List<int> GetEdgePids()
        {
            return CPkPartLib.GetEdgePersistentIds( brep.Id);
        }

        public void DetachSelmevexPersistentIdAttributes()
        {
            CPkPartLib.DetachSelmevexPersistentIdAttributes( brep.Id);
        }

        public void CreateXtEntityIdsFromFaceAndEdgePids()
        {
            // Acts on this body's faces and edges through the library, keyed by the body tag.
            CPkPartLib.CreateXtEntityIdsFromFaceAndEdgePids( brep.Id);
        }

        ///
        /// Find a face with the given persistent id.
        ///
        public IKernelFace FindFaceByPersistentId(int inPersistentId)
        {
            // Maps the persistent id back to a session tag; the null tag means no face carries it,
            // which gives null. The XT entity id is not known here, so it is set to -1.
            var psTag = CPkPartLib.LookupParasolidPersistentId( brep.Id, inPersistentId);
            return psTag != PK_Entity_null ? new KernelFace( new KernelId(psTag), inPersistentId, -1) : null;
        }

        public IOutputArgs WriteToFile(string inFilename)
        {
            // Writes using the kernel version chosen at construction.
            return CPkPartLib.WriteToFile( brep.Id, inFilename, pkVersionNumber);
        }

        public void ConvertToSolid()
        {
           CPkPartLib.ChangeBodyTypeToSolid( brep.Id);
        }

        public int GetIdAttribute(int pid, string inAttribute)
        {
            // The persistent id is first resolved to an entity tag, and the named attribute is
            // then read from that entity.
            return PkUtil.GetIdAttribute( PkUtil.LookupParasolidPersistentId( brep.Id, pid), inAttribute);
        }
        
        public int GetIdAttributeFromPsTag(int psTag, string inAttribute)
        {
            // Reads the attribute straight from a tag the caller already holds, skipping the
            // persistent-id lookup.
            return PkUtil.GetIdAttribute(psTag, inAttribute);
        }

        public string GetSelmevexIdAttribute(int psTag)
        {
            return PkUtil.GetSelmevexIdAttribute(psTag);
        }

        public bool IsValid()
        {
            // A deleted part holds -1, which differs from the null tag, so both are checked.
            return BrepId != PK_Entity_null && BrepId != -1;
        }

        public bool PassesGeometryChecks()
        {
            // Runs on the current tag, so it reflects any replacement made by earlier edits.
            return CPkPartLib.PassesGeometryChecks( brep.Id);
        }

        public bool PassesCorruptionChecks()
        {
            return CPkPartLib.PassesCorruptionChecks( brep.Id);
        }

        // output params
        public IOutputArgs Tessellate(MeshControls inMeshSettings,
                                         ref PartMesh outMesh,
                                         out uint outTimeStamp,
                                         out bool outIsDoubleSided)
        {
            // The out values must be definitely assigned before they are passed on by ref, and
            // these defaults remain if the call throws first.
            outTimeStamp = 0;
            outIsDoubleSided = false;
            try
            {
                // The facet angle, chord height and maximum facet size from the mesh settings
                // control facet density. The library fills the mesh, the time stamp and the
                // double-sided flag.
                return CPkPartLib.GenerateFaceTessellations( brep.Id,
                                                         inMeshSettings.FacetAngle,
                                                         inMeshSettings.ChordHeight,
                                                         inMeshSettings.MaxFacetSize,
                                                         ref outMesh,
                                                         ref outTimeStamp,
                                                         ref outIsDoubleSided);
            }

            #region exception handling

            catch (System.Exception exception)
            {
                // The shared session is restarted before logging and rethrowing, so later calls
                // work against a fresh session.
                pkModel.ReStartUp();

                LoggingDocument.Instance.Log(LoggingLevel.Error, "kernel",
                                             $"Problem tessellating {exception}");

                throw;
            }

            #endregion
        }

        public IOutputArgs TessellateAfterIntersectingWithClippingPlanes(MeshControls inMeshSettings,
                                                                           IList<Plane3d> clippingPlanes,
                                                                           ref IPartMesh outMesh,
                                                                           out uint outTimeStamp,
                                                                           out bool outIsDoubleSided)
        {
            outTimeStamp = 0;
            outIsDoubleSided = false;
            try
            {
                // Same as Tessellate, except the body is trimmed by the clipping planes first and
                // JoinVertexData is passed through.
                return CPkPartLib.GenerateFaceTessellationsAfterTrimming( brep.Id,
                                                                      clippingPlanes,
                                                                      inMeshSettings.FacetAngle,
                                                                      inMeshSettings.ChordHeight,
                                                                      inMeshSettings.MaxFacetSize,
                                                                      ref outMesh,
                                                                      ref outTimeStamp,
                                                                      ref outIsDoubleSided,
                                                                      inMeshSettings.JoinVertexData);
            }

            #region exception handling

            catch (System.Exception exception)
            {
                pkModel.ReStartUp();

                LoggingDocument.Instance.Log(LoggingLevel.Error, "kernel",
                                             $"Problem tessellating {exception}");

                throw;
            }

            #endregion
        }

        public IPrimitives TessellateAsPolyline()
        {
            try
            {
                // Produces polylines instead of a face mesh; failures are handled the same way as
                // in Tessellate.
                return CPkPartLib.GeneratePolylineTessellations( brep.Id);
            }

            #region exception handling

            catch (System.Exception exception)
            {
                pkModel.ReStartUp();

                LoggingDocument.Instance.Log(LoggingLevel.Error, "kernel",
                                             $"Problem tessellating {exception}");

                throw;
            }

            #endregion
        }

        public BBox GetBoundIngBox()
        {
            // Each of these geometry queries forwards the current tag and returns the library's
            // answer unchanged.
            return CPkPartLib.GetBoundingBox( brep.Id);
        }

        public Matrix4x4 GetMassProperties()
        {
            return CPkPartLib.GetMassProperties( brep.Id);
        }

        public Vector3d GetExtremePoint()
        {
            return CPkPartLib.FindExtreme( brep.Id);
        }

        public double GetBoxedCentroid( Vector3d outCentroid)
        {
            return CPkPartLib.GetBoxedCentroid( brep.Id, outCentroid);
        }

        public double ClosestDistanceFromPoint( Vector3d inPoint)
        {
            return CPkPartLib.ClosestDistanceFromPoint( brep.Id, inPoint);
        }

        public bool GetPointOn( Vector3d outPoint)
        {
            // Scratch output for the face parameters; it is discarded.
            var uv = new Vector3d();

            // Faces are tried in order, and the first that yields a point wins; false means no
            // face gave one.
            foreach (var face in GetKernelFaces())
            {
                if (CPkFaceLib.GetPointInFace( face.FaceId, outPoint, uv))
                {
                    // The found point is rounded to six places before returning.
                    outPoint.RoundOff(6);
                    return true;
                }
            }

            return false;
        }

        public int FindNumConvexInnerLoops( double inSizeThreshold)
        {
            try
            {
                // Errors here are rethrown after the restart, unlike RemoveConvexInnerLoops, which
                // returns false.
                return CPkPartLib.FindNumConvexInnerLoops( brep.Id, inSizeThreshold);
            }

            #region exception handling

            catch (System.Exception exception)
            {
                pkModel.ReStartUp();

                LoggingDocument.Instance.Log(LoggingLevel.Error, "kernel",
                                             $"Problem finding fillets {exception}");

                throw;
            }

            #endregion
        }

        public bool RemoveConvexInnerLoops( double inSizeThreshold)
        {
            // Thresholds below 1e-06, including zero and negative values, count as nothing to
            // remove and report success without touching the body.
            if ((inSizeThreshold < 1e-06))
            {
                return true;
            }

            try
            {
                var result = CPkPartLib.DeleteConvexInnerLoops( brep.Id, inSizeThreshold);
                // A nonzero result is the tag of the edited body and replaces the stored one. Zero
                // reports failure and leaves the tag unchanged.
                if (result != 0)
                {
                    brep.Id = result;
                    return true;
                }
                else
                {
                    return false;
                }

            }

            #region exception handling

            catch (System.Exception exception)
            {
                // The exception is swallowed after the restart and log, so callers only see false.
                pkModel.ReStartUp();

                LoggingDocument.Instance.Log(LoggingLevel.Error, "kernel",
                                             $"Problem removing fillets {exception}");

                return false;
            }

            #endregion
        }

        public void GetColor( out float outR, out float outG, out float outB)
        {
            // Every channel is seeded with -1 before the library call, so any channel it does not
            // write reads -1.
            outR = outG = outB = -1.0F;
            CPkPartLib.GetColor( brep.Id, ref outR, ref outG, ref outB);
        }

        public void SetColor( float inR, float inG, float inB)
        {
            CPkPartLib.SetColor( brep.Id, inR, inG, inB);
        }

        public bool HasColorAttribute()
        {
            return CPkPartLib.HasColorAttribute( brep.Id);
        }

        public void Delete()
        {
            // let parasolid manage this letting go of the data and free memory
            CPkPartLib.Delete( BrepId);
            brep.Id = -1; // so we know this part is not valid anymore
        }

        // output param
        public byte[] GetBrepData(out int outDataSize)
        {
            outDataSize = 0;
            return CPkPartLib.GetBrepData( BrepId, out outDataSize);
        }

        public byte[] UpgradeBrepData()
        {
            return CPkPartLib.UpgradeBrepData(BrepId);
        }

        private KernelId ReadFromBrepData(byte[] inBrepData, int inDataSize, EParasolidFormatType inParasolidFormatType)
        {
            return new KernelId(CPkPartLib.ReadFromBrepData( inBrepData, inDataSize, inParasolidFormatType));
        }
        #endregion

        public bool CullFaces( List<int> inFacePids)
        {
            try
            {
                // The persistent ids choose which faces of this body are culled.
                return CPkPartLib.CullFaces( brep.Id, inFacePids);
            }
            #region exception handling
            catch (System.Exception exception)
            {
                pkModel.ReStartUp();

                LoggingDocument.Instance.Log(LoggingLevel.Error, "kernel", $"Problem deleting faces {exception}");

                return false;
            }
            #endregion
        }

        public bool ColorFaces( List<int> inFacePids, Color4f color)
        {
            try
            {
                // Failures get the same restart, log and return-false handling as CullFaces.
                return CPkPartLib.ColorFaces(brep.Id, inFacePids, color);
            }
            #region exception handling
            catch (System.Exception exception)
            {
                pkModel.ReStartUp();

                LoggingDocument.Instance.Log(LoggingLevel.Error, "kernel", $"Problem coloring faces {exception}");

                return false;
            }
            #endregion
        }
        
        public bool IsNonManifold()
        {
            return CPkPartLib.IsNonManifold( brep.Id);
        }

        public List<int> MakeDisjointBodies()
        {
            return CPkPartLib.MakeDisjointBodies( brep.Id);
        }

        public bool IsSolid()
        {
            return CPkPartLib.IsSolid( brep.Id);
        }
        
        public bool IsShell()
        {
            return CPkPartLib.IsShell( brep.Id);
        }

        public bool IsWire()
        {
            return CPkPartLib.IsWire( brep.Id);
        }

        public bool IsAcorn()
        {
            return CPkPartLib.IsAcorn( brep.Id);
        }
        
        public bool IsMinimum()
        {
            return CPkPartLib.IsMinimum( brep.Id);
        }

        public bool IsGeneral()
        {
            return CPkPartLib.IsGeneral( brep.Id);
        }
        
        public bool IsMixedDimension()
        {
            return CPkPartLib.IsMixedDimension( brep.Id);
        }

        public int GetNumberOfSolidRegions()
        {
            // Counts come straight from the library for the current tag.
            return CPkPartLib.GetNumberOfSolidRegions( brep.Id);
        }
        
        public int GetNumberOfShellRegions()
        {
            return CPkPartLib.GetNumberOfShellRegions( brep.Id);
        }

        public IKernelPart ConvertToShell(List<int> inExcludedFacePids)
        {
            var shellId = CPkPartLib.ConvertToSheet( brep.Id, inExcludedFacePids);
            // A result of -1 means the conversion failed and gives null. Otherwise a new part
            // wraps the sheet tag, sharing this part's model but using the default file version.
            return shellId == -1 ? null : new KernelPart( pkModel, new KernelId( shellId));
        }

        public void MakeVoidShell()
        {
            CPkPartLib.MakeVoidShell( brep.Id);
        }

        public IKernelPart CreateEmptyBody()
        {
            var body = CPkPartLib.CreateEmptyBody();
            // Uses the same -1 convention as ConvertToShell; the new body does not depend on this
            // part's tag.
            return body == -1 ? null : new KernelPart( pkModel, new KernelId( body));
        }
    }
}
