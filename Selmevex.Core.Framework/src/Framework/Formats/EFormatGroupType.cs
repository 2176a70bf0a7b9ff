using System;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Bits of a format's group type (IFormat.GetFormatGroupType): which file dialogs and lists
    /// the format takes part in.
    /// </summary>
    [Flags]
    public enum EFormatGroupType : uint
    {
        /// <summary>Reads 3D CAD files.</summary>
        ioImport = 8,

        /// <summary>Writes 3D CAD files.</summary>
        ioExport = 16,

        /// <summary>Writes an assembly as a file of its own (an export-only 3D format).</summary>
        ioDiscreteAssembly = ioExport,

        /// <summary>Publishes to a server rather than to a file.</summary>
        ioServerPublishing = 32,

        /// <summary>Reads or writes files that are not 3D models (documents, images).</summary>
        ioNonGeometric = 64
    }
}
