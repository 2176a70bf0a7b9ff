using System;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Format ids the workstation tests recipes against.
    /// </summary>
    public static class KnownFormatIds
    {
        /// <summary>Plain text imports (no 3D content, so no inspection planning).</summary>
        public static readonly FormatId TEXT = new FormatId(new Guid("3f1c2a9e-6b7d-4e58-9a0c-2d5e8f41b7a6"), "TextFileFormat");
    }
}
