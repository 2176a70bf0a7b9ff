namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Playback state of an animation sequence.
    /// </summary>
    public enum PlayState
    {
        Stopped,
        Playing,
        Disabled
    }
}
