namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// Options of a DWG import, set from the format's named options.
    /// </summary>
    public class DwgImportOptions : ImportOptions
    {
        /// <summary>
        /// Weld the vertices that the faces of a part mesh repeat (the preference's default).
        /// </summary>
        public bool RepairMeshData { get; set; } = true;
    }
}
