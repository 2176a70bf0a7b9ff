using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class JtViewUtil
    {
        /// <summary>
        /// Turns the annotation's plane to face the view's camera: the plane normal points back
        /// along the view direction and the up direction is the view's up vector laid into that
        /// plane. When the up vector runs along the view direction, the annotation's own up
        /// direction is laid into the plane instead. A view without a direction changes nothing.
        /// </summary>
        public static void OrientGdtForView(ICadGdtAnnotation gdtAnnotation, INamedView namedView)
        {
            Vector3d viewDirection = namedView.ViewDirection;
            if (gdtAnnotation == null || viewDirection == null || viewDirection.Length() < 1E-9)
            {
                return;
            }
            Vector3d normal = viewDirection.Normalize().Scale(-1.0);
            Vector3d up = namedView.UpVector ?? new Vector3d(0, 1, 0);
            float angle = JtUtil.AngleBetweenInDegrees(up, normal);
            if (up.Length() < 1E-9 || angle < 1f || angle > 179f)
            {
                up = gdtAnnotation.Orientation?.PlaneUpDirection ?? normal.AnyOrthogonalVector();
            }
            Vector3d inPlaneUp = up.Subtract(normal.Scale(up.Dot(normal)));
            if (inPlaneUp.Length() < 1E-9)
            {
                inPlaneUp = normal.AnyOrthogonalVector();
            }
            gdtAnnotation.Orientation = new GdtOrientation(normal, inPlaneUp.Normalize());
        }
    }
}
