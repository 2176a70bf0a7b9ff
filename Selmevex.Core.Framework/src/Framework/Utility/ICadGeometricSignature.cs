using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A small geometric summary of an entity, used to recognise it again after re-import.
    /// </summary>
    public interface ICadGeometricSignature
    {
        /// <summary>
        /// True for a six-value signature (two axes and a point) taken from a transform.
        /// </summary>
        bool IsSixValue { get; }

        /// <summary>
        /// Area, size or volume measure; negative while not computed.
        /// </summary>
        double Amount { get; }

        /// <summary>
        /// The centre, or the first axis for a six-value signature.
        /// </summary>
        Vector3d Centroid { get; }

        /// <summary>
        /// The second axis of a six-value signature; zero otherwise.
        /// </summary>
        Vector3d Axis { get; }

        /// <summary>
        /// A characteristic point on the geometry.
        /// </summary>
        Vector3d PointOn { get; }
    }
}
