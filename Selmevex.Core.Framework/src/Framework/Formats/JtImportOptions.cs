using System.Collections.Generic;
using Selmevex.Core.CadUtilities.IntegrationSupport;
using Selmevex.Core.Framework.Kernel;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Options of a JT import.
    /// </summary>
    public class JtImportOptions : ImportOptions
    {
        public ELoadGeometryType LoadGeometryType { get; set; } = ELoadGeometryType.MeshOnly;

        /// <summary>
        /// Reads the product structure only (parts without geometry).
        /// </summary>
        public bool LoadUsingEbom { get; set; }

        public EClientFormatType ClientFormatType { get; set; } = EClientFormatType.None;

        /// <summary>
        /// Merges an assembly that only wraps one part into that part.
        /// </summary>
        public bool NXAdvancedMergeBodies { get; set; }

        public bool NxAdvancedExpandInstancesAsCopies { get; set; }

        /// <summary>
        /// Whether the file's entity ids can be trusted to name the same faces and edges as the
        /// source CAD system.
        /// </summary>
        public bool IsPidReliable { get; set; }

        public bool FilterShownInViews { get; set; }

        /// <summary>
        /// Splits mesh faces by their shape into finer faces.
        /// </summary>
        public bool DifferentiateMeshFacesByFeature { get; set; }

        /// <summary>
        /// Attributes of these names are not imported.
        /// </summary>
        public List<string> SuppressedAttributeNamesList { get; set; } = new List<string>();
    }
}
