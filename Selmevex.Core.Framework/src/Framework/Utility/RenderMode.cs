namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// How a view draws the model.
    /// </summary>
    public enum RenderMode
    {
        Undefined,
        None,
        Default,
        Shaded,
        Shaded_With_Edges,
        Solid,
        DISPLAY_SOLID,
        WireFrameAndShaded,
        Illustration
    }
}
