using System.Drawing;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A tolerance annotation drawn into a bitmap, with the point, plane normal and up direction
    /// that place the bitmap in model space.
    /// </summary>
    public class GdtImage
    {
        public GdtImage(Bitmap bitmap, Vector3d position, Vector3d planeNormal, Vector3d upVector)
        {
            Bitmap = bitmap;
            Position = position;
            PlaneNormal = planeNormal;
            UpVector = upVector;
        }

        public Bitmap Bitmap { get; }

        public Vector3d Position { get; }

        public Vector3d PlaneNormal { get; }

        public Vector3d UpVector { get; }
    }
}
