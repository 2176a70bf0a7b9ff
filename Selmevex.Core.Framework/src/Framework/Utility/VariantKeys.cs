namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The geometry variants a command reads from (source) and writes to (target).
    /// </summary>
    public struct VariantKeys
    {
        public int SourceSlot { get; set; }

        public int TargetSlot { get; set; }
    }
}
