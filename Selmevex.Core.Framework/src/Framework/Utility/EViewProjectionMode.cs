namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The projection of a view camera.
    /// </summary>
    public enum EViewProjectionMode
    {
        BmtPerspective,
        Orthographic,
        Perspective
    }
}
