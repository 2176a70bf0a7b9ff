using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Draws a tolerance annotation, as seen from a camera, into a bitmap placed in 3D space.
    /// </summary>
    public interface IGdtImageGenerator
    {
        GdtImage GenerateImage(ICameraSettings cameraSettings, float textHeightInMeters, GdtImageAnnotation gdtImageAnnotation);
    }
}
