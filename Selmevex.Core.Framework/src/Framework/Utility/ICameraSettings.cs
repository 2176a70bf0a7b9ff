using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A camera: where it is, where it looks and which way is up, how far away its target is, and
    /// how wide it sees (WindowSize is half the visible height for an orthographic view,
    /// FieldOfView the full vertical angle in degrees for a perspective one).
    /// </summary>
    public interface ICameraSettings
    {
        EViewProjectionMode Projection { get; set; }

        Vector3d Position { get; set; }

        Vector3d UpVector { get; set; }

        Vector3d ViewDirection { get; set; }

        float TargetDistance { get; set; }

        float WindowSize { get; set; }

        float FieldOfView { get; set; }

        float ClipX { get; set; }

        float ClipY { get; set; }

        void CopySettingsFrom(ICameraSettings settings);

        Vector3d GetLookAtPoint();

        void Transform(Matrix4x4 transform);

        void AdjustCameraToAvoidClipping(BBox box);

        void ViewFitCameraPositionAndTargetDistance(BBox box);

        bool Equals(ICameraSettings other);

        bool EqualsExact(ICameraSettings other);

        bool EqualsApparent(ICameraSettings other);
    }
}
