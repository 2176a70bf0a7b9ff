namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// How a part is (re)tessellated.
    /// </summary>
    public enum TessellationType
    {
        ActiveConfiguration,
        Automatic,
        BoundingBox,
        Brep,
        Custom,
        Default,
        Linear,
        Mesh,
        None,
        Standard,
        e_render_tess
    }
}
