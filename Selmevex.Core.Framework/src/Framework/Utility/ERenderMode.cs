namespace Selmevex.Core.Framework.Utility
{
    /// <summary>Where a scene is drawn for an image capture: on screen or off screen.</summary>
    public enum ERenderMode
    {
        OnScreen,
        OffScreen
    }
}
