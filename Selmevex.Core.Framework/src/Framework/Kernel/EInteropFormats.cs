namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// File formats that the geometry kernel and the out-of-process translators read and write.
    /// </summary>
    public enum EInteropFormats
    {
        /// <summary>Parasolid transmit file, text or binary.</summary>
        Parasolid,

        /// <summary>Parasolid transmit file in text form (.x_t).</summary>
        Parasolid_x_t,

        JT
    }
}
