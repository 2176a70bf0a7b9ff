namespace Selmevex.Core.Framework.Utility.CustomEventArgs
{
    /// <summary>
    /// How a part changed, in the older form some formats still tell it.
    /// </summary>
    public enum CadDocUpdateType
    {
        /// <summary>The part was tessellated again: its mesh and bounding box changed.</summary>
        kUpdateTessellation
    }
}
