namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Where an entity is used: in a view, an animation frame or a process planning step.
    /// </summary>
    public enum EntityUsageType
    {
        View,
        Animation,
        Planning
    }
}
