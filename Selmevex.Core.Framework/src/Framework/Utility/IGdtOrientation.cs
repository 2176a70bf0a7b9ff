using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The plane a GD&amp;T annotation lies in, given by the plane normal and the direction towards
    /// the top of the annotation.
    /// </summary>
    public interface IGdtOrientation
    {
        Vector3d PlaneNormal { get; set; }

        Vector3d PlaneUpDirection { get; set; }

        IGdtOrientation DeepCopy();
    }
}
