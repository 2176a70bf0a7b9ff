namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// Settings of one export, handed from a format to its writer. Formats derive their own
    /// options from it. The generic recipe options ("Selmevex.Core.CadAdapter.Export.*") are
    /// applied to it by CadFileFormat.SetNamedOptions.
    /// </summary>
    public class ExportOptions
    {
        /// <summary>Whether entity names are written blank.</summary>
        public bool ConcealNames { get; set; }

        /// <summary>Whether every part is written in one neutral colour.</summary>
        public bool ConcealColors { get; set; }

        /// <summary>The kernel version the geometry is saved for; 0 saves in the kernel's own version.</summary>
        public int PSKernelVersionNumber { get; set; }
    }
}
