namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// The transmit file version a kernel export writes.
    /// </summary>
    public enum EParasolidSaveVersion
    {
        /// <summary>The kernel's own, newest version.</summary>
        Parasolid_LatestVersion
    }
}
