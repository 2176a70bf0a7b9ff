using System;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A plane given by a point on it and its normal. The text form is the point and then the
    /// normal, six culture-neutral numbers separated by spaces.
    /// </summary>
    [Serializable]
    public class Plane3d
    {
        public Plane3d()
        {
            PointOnPlane = new Vector3d();
            NormalVector = new Vector3d(0, 0, 1);
        }

        /// <summary>
        /// A copy with its own point and normal vectors.
        /// </summary>
        public Plane3d(Plane3d other)
        {
            PointOnPlane = new Vector3d(other.PointOnPlane);
            NormalVector = new Vector3d(other.NormalVector);
        }

        public Plane3d(Vector3d pointOnPlane, Vector3d normalVector)
        {
            PointOnPlane = new Vector3d(pointOnPlane);
            NormalVector = new Vector3d(normalVector);
        }

        public Vector3d PointOnPlane { get; set; }

        public Vector3d NormalVector { get; set; }

        /// <summary>
        /// Reads the six numbers written by ToString; other counts leave the plane unchanged.
        /// </summary>
        public void FromString(string text)
        {
            double[] values = Vector3d.ParseDoubles(text);
            if (values.Length != 6)
            {
                return;
            }

            PointOnPlane = new Vector3d(values[0], values[1], values[2]);
            NormalVector = new Vector3d(values[3], values[4], values[5]);
        }

        public override string ToString()
        {
            return PointOnPlane + " " + NormalVector;
        }

        /// <summary>
        /// The foot of the perpendicular from the point onto the plane. Returns false (and the
        /// point itself) when the plane has no normal.
        /// </summary>
        public bool ProjectPointOntoPlane(Vector3d point, out Vector3d projectedPoint)
        {
            double length = NormalVector.Length();
            if (length < 1.0E-12)
            {
                projectedPoint = new Vector3d(point);
                return false;
            }
            Vector3d normal = NormalVector.Scale(1.0 / length);
            double distance = point.Subtract(PointOnPlane).Dot(normal);
            projectedPoint = point.Subtract(normal.Scale(distance));
            return true;
        }
    }
}
