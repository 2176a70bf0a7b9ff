/*
 * Wraps one kernel edge tag along with its persistent id and an optional XT entity id. Naming,
 * color, bounding box, extreme point and centroid queries are all forwarded to CPkFaceLib with the
 * edge tag. The object caches no geometry or attributes, so each call reads or changes the
 * kernel's current state for that tag.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Toolkits
{
    using System.Globalization;
    using System.Reflection;
    using Selmevex.Core.Component.Cad.Parasolid;
    using Selmevex.Core.Framework.Kernel;
    using Selmevex.Core.Framework.Utility.Math;

    [Obfuscation(Exclude = true)]
    internal class KernelEdge : IKernelEdge
    {
        private readonly KernelId edge;

        /// <summary>
        /// The -1 initializers here and on the next field are always overwritten by the single
        /// constructor.
        /// </summary>
        private readonly int edgePersistentId = -1;

        private readonly int edgeXTEntityId = -1;

        /// <summary>
        /// When the third argument is omitted, inEdgeXTEntityId is -1, and EdgeXTEntityId returns
        /// that value unchanged.
        /// </summary>
        public KernelEdge(KernelId inEdgeId, int inEdgePersistentId, int inEdgeXTEntityId = -1)
        {
            this.edge = inEdgeId;
            this.edgePersistentId = inEdgePersistentId;
            this.edgeXTEntityId = inEdgeXTEntityId;
        }

        public int EdgeId
        {
            get
            {
                return this.edge.Id;
            }
        }

        public int EdgePersistentId
        {
            get
            {
                return this.edgePersistentId;
            }
        }

        public int EdgeXTEntityId
        {
            get
            {
                return this.edgeXTEntityId;
            }
        }

        #region interface IKernelComponent

        public void SetColor(float inR, float inG, float inB)
        {
            // Edge attributes use the same CPkFaceLib calls as faces, with the edge tag passed as
            // the entity.
            CPkFaceLib.SetColor(this.edge.Id, inR, inG, inB);
        }

        public void SetName(string name)
        {
            CPkFaceLib.SetName(this.EdgeId, name);
        }

        public string GetName()
        {
            return CPkFaceLib.GetName(this.EdgeId);
        }

        public void GetColor(out float outR, out float outG, out float outB)
        {
            outR = outG = outB = -1;
            // Ref arguments must be assigned before the call, so each channel starts at -1 and
            // keeps that value unless the library call writes it.
            CPkFaceLib.GetColor(this.edge.Id, ref outR, ref outG, ref outB);
        }

        public bool HasColorAttribute()
        {
            return CPkFaceLib.HasColorAttribute(this.edge.Id);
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
            CPkFaceLib.GetBoundingBox(this.edge.Id, min, max);

            return new BBox(min, max);
        }

        /// <summary>
        /// Finds WCS point with maximal X coordinate
        /// </summary>
        /// <returns>WCS extreme point</returns>
        public Vector3d GetExtremePoint()
        {
            return CPkFaceLib.FindExtreme(this.edge.Id);
        }

        /// <summary>
        /// Gets true centroid of the edge computed due to quadrature algorithm based on knots
        /// </summary>
        /// <param name="outCentroid">centroid</param>
        /// <returns>length associated</returns>
        public double GetBoxedCentroid(Vector3d outCentroid)
        {
            // The double returned is the library's value, documented above as the edge length,
            // while the centroid is written into the caller's vector.
            return CPkFaceLib.GetBoxedCentroid(this.edge.Id, outCentroid);
        }

        #endregion interface IKernelComponent

        public override string ToString()
        {
            // The invariant culture keeps the text the same under any thread culture; only the tag
            // and persistent id are shown, not the XT id.
            return string.Format(CultureInfo.InvariantCulture, "KernelEdge tag {0}, pid {1}", this.EdgeId, this.EdgePersistentId);
        }
    }
}
