namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// How a part is (re)tessellated. The tessellate command's Standard and Custom are the
    /// simplify tab's Mesh and BoundingBox.
    /// </summary>
    public enum TessellationType
    {
        ActiveConfiguration,
        Automatic,
        BoundingBox,
        Brep,
        Default,
        Linear,
        Mesh,
        None,
        e_render_tess,
        Standard = Mesh,
        Custom = BoundingBox
    }
}
