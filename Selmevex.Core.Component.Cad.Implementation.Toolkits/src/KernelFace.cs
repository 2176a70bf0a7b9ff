/*
 * Wraps one kernel face tag along with its persistent id and an optional XT entity id. Attribute
 * and geometry queries are forwarded to CPkFaceLib, and so is a lookup of an adjacent edge from
 * two points. No state beyond the three ids is held, so each call reflects the kernel's current
 * data for the tag. The wrapper mirrors KernelEdge member for member, apart from the edge lookup.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Toolkits
{
    using System.Globalization;
    using System.Reflection;
    using Selmevex.Core.Component.Cad.Parasolid;
    using Selmevex.Core.Framework.Kernel;
    using Selmevex.Core.Framework.Utility.Math;

    [Obfuscation(Exclude = true)]
    internal class KernelFace : IKernelFace
    {
        private readonly KernelId face;

        /// <summary>
        /// The -1 initializers here and on the next field are always overwritten by the single
        /// constructor.
        /// </summary>
        private readonly int facePersistentId = -1;

        private readonly int faceXTEntityId = -1;

        /// <summary>
        /// When the XT entity id is omitted, it is -1, and FaceXTEntityId returns that value
        /// unchanged.
        /// </summary>
        public KernelFace(KernelId inFaceId, int inFacePersistentId, int inFaceXTEntityId = -1)
        {
            this.face = inFaceId;
            this.facePersistentId = inFacePersistentId;
            this.faceXTEntityId = inFaceXTEntityId;
        }

        public int FaceId
        {
            get
            {
                return this.face.Id;
            }
        }

        public int FacePersistentId
        {
            get
            {
                return this.facePersistentId;
            }
        }

        public int FaceXTEntityId
        {
            get
            {
                return this.faceXTEntityId;
            }
        }

        #region interface IKernelComponent

        public void SetColor(float inR, float inG, float inB)
        {
            // Color, name and the other attribute calls all address the kernel by the face tag,
            // not by the persistent id.
            CPkFaceLib.SetColor(this.face.Id, inR, inG, inB);
        }

        public void SetName(string name)
        {
            CPkFaceLib.SetName(this.FaceId, name);
        }

        public string GetName()
        {
            return CPkFaceLib.GetName(this.FaceId);
        }

        public void GetColor(out float outR, out float outG, out float outB)
        {
            outR = outG = outB = -1;
            // Ref arguments must be assigned before the call, so each channel starts at -1 and
            // keeps that value unless the library call writes it.
            CPkFaceLib.GetColor(this.face.Id, ref outR, ref outG, ref outB);
        }

        public bool HasColorAttribute()
        {
            return CPkFaceLib.HasColorAttribute(this.face.Id);
        }

        /// <summary>
        /// Returns minimal box containing the entity
        /// </summary>
        /// <returns>bounding box</returns>
        public BBox GetBoundIngBox()
        {
            Vector3d min = new Vector3d();
            Vector3d max = new Vector3d();

            // Both fresh vectors are passed to the library and then wrapped into the box as they
            // stand after the call.
            CPkFaceLib.GetBoundingBox(this.face.Id, min, max);

            return new BBox(min, max);
        }

        /// <summary>
        /// Finds WCS point with maximal X coordinate
        /// </summary>
        /// <returns>WCS extreme point</returns>
        public Vector3d GetExtremePoint()
        {
            return CPkFaceLib.FindExtreme(this.face.Id);
        }

        /// <summary>
        /// Gets true centroid of the face computed due to quadrature algorithm based on knots
        /// </summary>
        /// <param name="outCentroid">centroid</param>
        /// <returns>area associated</returns>
        public double GetBoxedCentroid(Vector3d outCentroid)
        {
            // The returned double is the library's value, documented above as the face area, while
            // the centroid is written into the caller's vector.
            return CPkFaceLib.GetBoxedCentroid(this.face.Id, outCentroid);
        }

        /// <summary>
        /// Find adjacent edge pid by two points
        /// </summary>
        /// <param name="p0">point 0</param>
        /// <param name="p1">point 1</param>
        /// <returns>edge pid</returns>
        public int FindEdgePidByTwoPoints(Vector3d p0, Vector3d p1)
        {
            // The result is a persistent id, not a tag, so compare it with
            // KernelEdge.EdgePersistentId rather than EdgeId.
            return CPkFaceLib.FindEdgePidByTwoPoints(this.face.Id, p0, p1);
        }

        #endregion interface IKernelComponent

        public override string ToString()
        {
            // The invariant culture keeps the text the same under any thread culture; the XT id is
            // not included.
            return string.Format(CultureInfo.InvariantCulture, "KernelFace tag {0}, pid {1}", this.FaceId, this.FacePersistentId);
        }
    }
}
