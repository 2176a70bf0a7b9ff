using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// Settings of one import, handed from a format to the kernel and translators. Formats derive
    /// their own options from it. The generic recipe options ("Selmevex.Core.CadAdapter.Import.*")
    /// are applied to it by CadFileFormat.SetNamedOptions.
    /// </summary>
    public class ImportOptions
    {
        /// <summary>From which components PMI is read.</summary>
        public EScope ImportPmiScope { get; set; } = EScope.All;

        /// <summary>From which components attributes are read.</summary>
        public EScope ImportAttributesScope { get; set; } = EScope.All;

        /// <summary>From which components supplemental geometry is read.</summary>
        public EScope ImportSupplementalGeometryScope { get; set; } = EScope.TopLevel;

        /// <summary>The colour of parts that bring none; null uses the kernel's default.</summary>
        public Color4f DefaultPartColor { get; set; }

        /// <summary>Whether components whose reference sets are empty are left out.</summary>
        public bool DeleteComponentsWithEmptyReferenceSets { get; set; }

        /// <summary>Whether the separate bodies of one part are joined into a single body.</summary>
        public bool CombineDisjointBodies { get; set; }

        /// <summary>Whether wireframe geometry is skipped.</summary>
        public bool IgnoreWireframes { get; set; }

        /// <summary>Whether imported views are fitted to the GD&amp;T that they show.</summary>
        public bool FitViewsToVisibleGDT { get; set; }

        /// <summary>Largest chord height of the tessellation in millimetres; 0 leaves it free.</summary>
        public double MeshChordHeightInMm { get; set; }

        /// <summary>Largest angle between facets of the tessellation; 0 leaves it free.</summary>
        public double MeshAngleControl { get; set; }
    }
}
