using System;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A placement in world terms as the numeric placement editor shows it: the origin and the
    /// roll (about X), pitch (about Y) and yaw (about Z) in degrees, applied roll first.
    /// </summary>
    public class WorldTransformValues
    {
        public Vector3d origin = new Vector3d();
        public double roll;
        public double pitch;
        public double yaw;

        /// <summary>Takes origin and angles from a rigid transform (row-vector form, translation in row 4).</summary>
        public void PlacementTransformToWorldValues(Matrix4x4 transform)
        {
            origin = new Vector3d(transform.M41, transform.M42, transform.M43);
            double sinPitch = System.Math.Max(-1.0, System.Math.Min(1.0, -transform.M13));
            pitch = ToDegrees(System.Math.Asin(sinPitch));
            if (System.Math.Abs(sinPitch) < 1.0 - 1e-12)
            {
                roll = ToDegrees(System.Math.Atan2(transform.M23, transform.M33));
                yaw = ToDegrees(System.Math.Atan2(transform.M12, transform.M11));
            }
            else
            {
                // Gimbal lock: only the sum (or difference) of roll and yaw is defined; roll takes it all.
                roll = ToDegrees(System.Math.Atan2(-transform.M32, transform.M22));
                yaw = 0;
            }
        }

        /// <summary>The rigid transform of the values (row-vector form, translation in row 4).</summary>
        public Matrix4x4 getTransform()
        {
            double r = ToRadians(roll), p = ToRadians(pitch), y = ToRadians(yaw);
            double cr = System.Math.Cos(r), sr = System.Math.Sin(r);
            double cp = System.Math.Cos(p), sp = System.Math.Sin(p);
            double cy = System.Math.Cos(y), sy = System.Math.Sin(y);

            // Column-vector rotation Rz(yaw) * Ry(pitch) * Rx(roll), stored transposed.
            return new Matrix4x4(new[]
            {
                cy * cp, sy * cp, -sp, 0,
                cy * sp * sr - sy * cr, sy * sp * sr + cy * cr, cp * sr, 0,
                cy * sp * cr + sy * sr, sy * sp * cr - cy * sr, cp * cr, 0,
                origin.X, origin.Y, origin.Z, 1
            });
        }

        private static double ToDegrees(double radians)
        {
            return radians * 180.0 / System.Math.PI;
        }

        private static double ToRadians(double degrees)
        {
            return degrees * System.Math.PI / 180.0;
        }
    }
}
