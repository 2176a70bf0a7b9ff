using System.Drawing;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// How a page image is to be turned, as one of the quarter turns (with or without a flip)
    /// that image rotation supports. The default value turns nothing.
    /// </summary>
    public struct RotationAngleSetting
    {
        public RotationAngleSetting(RotateFlipType rotateFlipType)
        {
            RotateFlipType = rotateFlipType;
        }

        public RotateFlipType RotateFlipType { get; }

        /// <summary>
        /// The clockwise turn in degrees: 0, 90, 180 or 270. A flip does not change it.
        /// </summary>
        public float GetRotateFlipTypeRotationAngle()
        {
            switch (RotateFlipType)
            {
                case RotateFlipType.Rotate90FlipNone:
                case RotateFlipType.Rotate90FlipX:
                    return 90f;
                case RotateFlipType.Rotate180FlipNone:
                case RotateFlipType.Rotate180FlipX:
                    return 180f;
                case RotateFlipType.Rotate270FlipNone:
                case RotateFlipType.Rotate270FlipX:
                    return 270f;
                default:
                    return 0f;
            }
        }
    }
}
