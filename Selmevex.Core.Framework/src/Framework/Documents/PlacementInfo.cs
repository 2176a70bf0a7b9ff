using System;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// How a view places a component occurrence: its placement and coordinate system, and the
    /// placement and coordinate system it animates to. A part left out (null) means "unchanged"
    /// and becomes the identity in FillInMissingInformation.
    /// </summary>
    [Serializable]
    public class PlacementInfo
    {
        public PlacementInfo()
        {
        }

        public PlacementInfo(Matrix4x4 placement, Matrix4x4 coordinateSystem, Matrix4x4 animationPlacement, Matrix4x4 animationCoordinateSystem)
        {
            Placement = placement;
            CoordinateSystem = coordinateSystem;
            AnimationPlacement = animationPlacement;
            AnimationCoordinateSystem = animationCoordinateSystem;
        }

        public Matrix4x4 Placement { get; set; }

        public Matrix4x4 CoordinateSystem { get; set; }

        public Matrix4x4 AnimationPlacement { get; set; }

        public Matrix4x4 AnimationCoordinateSystem { get; set; }

        /// <summary>
        /// Gives every missing matrix the identity.
        /// </summary>
        public void FillInMissingInformation()
        {
            Placement = Placement ?? new Matrix4x4();
            CoordinateSystem = CoordinateSystem ?? new Matrix4x4();
            AnimationPlacement = AnimationPlacement ?? new Matrix4x4();
            AnimationCoordinateSystem = AnimationCoordinateSystem ?? new Matrix4x4();
        }

        /// <summary>
        /// A copy with its own matrices.
        /// </summary>
        public PlacementInfo DeepCopy()
        {
            return new PlacementInfo(Copy(Placement), Copy(CoordinateSystem), Copy(AnimationPlacement), Copy(AnimationCoordinateSystem));
        }

        /// <summary>
        /// Equal when all four matrices are equal value by value.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PlacementInfo other
                   && Equals(Placement, other.Placement)
                   && Equals(CoordinateSystem, other.CoordinateSystem)
                   && Equals(AnimationPlacement, other.AnimationPlacement)
                   && Equals(AnimationCoordinateSystem, other.AnimationCoordinateSystem);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Placement?.GetHashCode() ?? 0;
                hash = (hash * 397) ^ (CoordinateSystem?.GetHashCode() ?? 0);
                hash = (hash * 397) ^ (AnimationPlacement?.GetHashCode() ?? 0);
                return (hash * 397) ^ (AnimationCoordinateSystem?.GetHashCode() ?? 0);
            }
        }

        private static Matrix4x4 Copy(Matrix4x4 matrix)
        {
            return matrix == null ? null : new Matrix4x4(matrix);
        }
    }
}
