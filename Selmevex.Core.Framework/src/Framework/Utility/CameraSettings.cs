using System;
using System.Globalization;
using System.Xml;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A camera on its own, not tied to a view. A new camera is orthographic, at the origin,
    /// looking down -Z with +Y up. In XML it is a set of attributes of the element being written:
    /// PRJ, POS, UP, DIR, TD, WS, FOV, CX and CY.
    /// </summary>
    [Serializable]
    public class CameraSettings : ICameraSettings
    {
        private const double RelativeTolerance = 1e-6;

        public EViewProjectionMode Projection { get; set; } = EViewProjectionMode.Orthographic;

        public Vector3d Position { get; set; } = new Vector3d();

        public Vector3d UpVector { get; set; } = new Vector3d(0, 1, 0);

        public Vector3d ViewDirection { get; set; } = new Vector3d(0, 0, -1);

        public float TargetDistance { get; set; } = 1f;

        public float WindowSize { get; set; } = 1f;

        public float FieldOfView { get; set; } = 45f;

        public float ClipX { get; set; }

        public float ClipY { get; set; }

        /// <summary>
        /// Takes every value of the other camera; the vectors are copied.
        /// </summary>
        public void CopySettingsFrom(ICameraSettings settings)
        {
            Projection = settings.Projection;
            Position = new Vector3d(settings.Position);
            UpVector = new Vector3d(settings.UpVector);
            ViewDirection = new Vector3d(settings.ViewDirection);
            TargetDistance = settings.TargetDistance;
            WindowSize = settings.WindowSize;
            FieldOfView = settings.FieldOfView;
            ClipX = settings.ClipX;
            ClipY = settings.ClipY;
        }

        /// <summary>
        /// The point TargetDistance ahead of the camera along the view direction.
        /// </summary>
        public Vector3d GetLookAtPoint()
        {
            return Position.ScaleAndAdd(ViewDirection.Normalize(), TargetDistance);
        }

        /// <summary>
        /// Moves the camera with the model: position and target follow the transform, the
        /// directions turn with it, and distances and window sizes scale with it.
        /// </summary>
        public void Transform(Matrix4x4 transform)
        {
            Vector3d direction = ViewDirection.Normalize();
            Vector3d newDirection = transform.TransformNormal(direction);
            double scale = newDirection.Length();
            if (scale == 0)
            {
                scale = 1;
            }

            Position = transform.TransformPosition(Position);
            ViewDirection = newDirection.NormalizeInPlace();
            UpVector = transform.TransformNormal(UpVector).NormalizeInPlace();
            TargetDistance = (float)(TargetDistance * scale);
            WindowSize = (float)(WindowSize * scale);
            ClipX = (float)(ClipX * scale);
            ClipY = (float)(ClipY * scale);
        }

        /// <summary>
        /// Keeps the look-at point and, if needed, moves the camera back along the view direction
        /// until the whole box (taken as its enclosing sphere) lies in front of the camera.
        /// </summary>
        public void AdjustCameraToAvoidClipping(BBox box)
        {
            Vector3d direction = ViewDirection.Normalize();
            if (box == null || box.IsEmpty() || direction.Length() == 0)
            {
                return;
            }

            Vector3d lookAt = GetLookAtPoint();
            double radius = box.DiagonalSize / 2.0;
            double centerDepthBeyondTarget = new Vector3d(lookAt, box.Center()).Dot(direction);
            double needed = radius - centerDepthBeyondTarget + radius * 0.01;
            if (needed > TargetDistance)
            {
                TargetDistance = (float)needed;
                Position = lookAt.ScaleAndAdd(direction, -needed);
            }
        }

        /// <summary>
        /// Keeps the view direction and puts the camera so that it looks at the centre of the box
        /// and sees all of it: for a perspective view the box's enclosing sphere fills the field of
        /// view, for an orthographic one the camera stands one box diagonal from the centre.
        /// </summary>
        public void ViewFitCameraPositionAndTargetDistance(BBox box)
        {
            Vector3d direction = ViewDirection.Normalize();
            if (box == null || box.IsEmpty() || direction.Length() == 0)
            {
                return;
            }

            double radius = System.Math.Max(box.DiagonalSize / 2.0, 1e-9);
            double distance;
            if (Projection == EViewProjectionMode.Orthographic || FieldOfView <= 0 || FieldOfView >= 180)
            {
                distance = 2.0 * radius;
            }
            else
            {
                distance = radius / System.Math.Sin(FieldOfView * System.Math.PI / 360.0);
            }

            Position = box.Center().ScaleAndAdd(direction, -distance);
            TargetDistance = (float)distance;
        }

        /// <summary>
        /// Equal when every value matches to within a relative tolerance of one in a million.
        /// </summary>
        public bool Equals(ICameraSettings other)
        {
            return other != null
                   && Projection == other.Projection
                   && Near(Position, other.Position)
                   && Near(UpVector, other.UpVector)
                   && Near(ViewDirection, other.ViewDirection)
                   && Near(TargetDistance, other.TargetDistance)
                   && Near(WindowSize, other.WindowSize)
                   && Near(FieldOfView, other.FieldOfView)
                   && Near(ClipX, other.ClipX)
                   && Near(ClipY, other.ClipY);
        }

        /// <summary>
        /// Equal when every value matches exactly.
        /// </summary>
        public bool EqualsExact(ICameraSettings other)
        {
            return other != null
                   && Projection == other.Projection
                   && Position.Equals(other.Position)
                   && UpVector.Equals(other.UpVector)
                   && ViewDirection.Equals(other.ViewDirection)
                   && TargetDistance == other.TargetDistance
                   && WindowSize == other.WindowSize
                   && FieldOfView == other.FieldOfView
                   && ClipX == other.ClipX
                   && ClipY == other.ClipY;
        }

        /// <summary>
        /// Equal when the two cameras show the same picture: same projection and directions, and
        /// for an orthographic view the same window and view axis (the distance along the axis
        /// does not show), for a perspective view the same position and field of view.
        /// </summary>
        public bool EqualsApparent(ICameraSettings other)
        {
            if (other == null || Projection != other.Projection)
            {
                return false;
            }

            Vector3d direction = ViewDirection.Normalize();
            if (!Near(direction, other.ViewDirection.Normalize())
                || !Near(UpVector.Normalize(), other.UpVector.Normalize())
                || !Near(ClipX, other.ClipX)
                || !Near(ClipY, other.ClipY))
            {
                return false;
            }

            if (Projection == EViewProjectionMode.Orthographic)
            {
                Vector3d offset = new Vector3d(GetLookAtPoint(), other.GetLookAtPoint());
                Vector3d sideways = offset.ScaleAndAdd(direction, -offset.Dot(direction));
                double size = System.Math.Max(System.Math.Abs(WindowSize), 1e-12);
                return Near(WindowSize, other.WindowSize) && sideways.Length() <= size * RelativeTolerance * 10;
            }

            return Near(Position, other.Position) && Near(FieldOfView, other.FieldOfView);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ICameraSettings);
        }

        public override int GetHashCode()
        {
            return Projection.GetHashCode();
        }

        /// <summary>
        /// Reads the attributes written by WriteXml from the current element; missing ones keep
        /// their values. The reader is left on the element.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            string projection = reader.GetAttribute("PRJ");
            if (projection != null)
            {
                Projection = (EViewProjectionMode)Enum.Parse(typeof(EViewProjectionMode), projection);
            }

            Position = ReadVector(reader, "POS", Position);
            UpVector = ReadVector(reader, "UP", UpVector);
            ViewDirection = ReadVector(reader, "DIR", ViewDirection);
            TargetDistance = ReadFloat(reader, "TD", TargetDistance);
            WindowSize = ReadFloat(reader, "WS", WindowSize);
            FieldOfView = ReadFloat(reader, "FOV", FieldOfView);
            ClipX = ReadFloat(reader, "CX", ClipX);
            ClipY = ReadFloat(reader, "CY", ClipY);
            reader.MoveToElement();
        }

        /// <summary>
        /// Writes the camera as attributes of the element being written.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("PRJ", Projection.ToString());
            writer.WriteAttributeString("POS", Position.ToString());
            writer.WriteAttributeString("UP", UpVector.ToString());
            writer.WriteAttributeString("DIR", ViewDirection.ToString());
            writer.WriteAttributeString("TD", FormatFloat(TargetDistance));
            writer.WriteAttributeString("WS", FormatFloat(WindowSize));
            writer.WriteAttributeString("FOV", FormatFloat(FieldOfView));
            writer.WriteAttributeString("CX", FormatFloat(ClipX));
            writer.WriteAttributeString("CY", FormatFloat(ClipY));
        }

        private static Vector3d ReadVector(XmlReader reader, string name, Vector3d current)
        {
            string text = reader.GetAttribute(name);
            return text == null ? current : new Vector3d(text);
        }

        private static float ReadFloat(XmlReader reader, string name, float current)
        {
            string text = reader.GetAttribute(name);
            return text == null ? current : float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string FormatFloat(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static bool Near(double a, double b)
        {
            return System.Math.Abs(a - b) <= RelativeTolerance * System.Math.Max(1.0, System.Math.Max(System.Math.Abs(a), System.Math.Abs(b)));
        }

        private static bool Near(Vector3d a, Vector3d b)
        {
            return a != null && b != null && Near(a.X, b.X) && Near(a.Y, b.Y) && Near(a.Z, b.Z);
        }

        /// <summary>
        /// The camera t of the way from a to b: positions, distances and sizes move straight,
        /// directions turn through the normalized blend; the projection switches at the middle.
        /// </summary>
        public static ICameraSettings LerpCameraSettings(ICameraSettings a, ICameraSettings b, double t)
        {
            return new CameraSettings
            {
                Projection = t < 0.5 ? a.Projection : b.Projection,
                Position = Lerp(a.Position, b.Position, t),
                UpVector = Lerp(a.UpVector, b.UpVector, t).Normalize(),
                ViewDirection = Lerp(a.ViewDirection, b.ViewDirection, t).Normalize(),
                TargetDistance = (float)(a.TargetDistance + (b.TargetDistance - a.TargetDistance) * t),
                WindowSize = (float)(a.WindowSize + (b.WindowSize - a.WindowSize) * t),
                FieldOfView = (float)(a.FieldOfView + (b.FieldOfView - a.FieldOfView) * t),
                ClipX = (float)(a.ClipX + (b.ClipX - a.ClipX) * t),
                ClipY = (float)(a.ClipY + (b.ClipY - a.ClipY) * t),
            };
        }

        private static Vector3d Lerp(Vector3d a, Vector3d b, double t)
        {
            return new Vector3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        }
    }
}
