using System.Drawing;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The options of an NX import that the NX translator asks the format for
    /// (INXAdvancedFormatService.GetImportPreferences): copied from the import settings, they
    /// decide what the translator writes to the JT file and sends back.
    /// </summary>
    public class NXAdvancedImportOptions : ImportOptions
    {
        public bool ApplyReferenceSetsToAllAssemblyLevels { get; set; }

        public bool CompressClippingPlaneCaps { get; set; }

        public Color CrossSectionCapColor { get; set; }

        public bool DisableTablesAndLegacyPMI { get; set; }

        public bool ImportFilterShownInViews { get; set; }

        public bool FilterShownInViews { get; set; }

        public bool HeavyWeightMeshSections { get; set; }

        public EScope AttributeImportScope { get; set; } = EScope.All;

        public EScope PmiImportScope { get; set; } = EScope.TopLevel;

        public EScope SupplementalGeometryImportScope { get; set; } = EScope.TopLevel;

        public bool ImportCutViews { get; set; }

        /// <summary>Reference set names to try in order, separated by ';'.</summary>
        public string ImportReferenceSetsOrder { get; set; }

        public bool CleanControlCharactersFromAttributes { get; set; } = true;

        public bool ImportVisualizationOnly { get; set; }

        public bool IncorporateClippingPlanes { get; set; }

        public bool JoinVertexData { get; set; }

        /// <summary>Layer categories to import, separated by ';'; empty imports all visible layers.</summary>
        public string LayerCategoryFilter { get; set; }

        public bool MergeBodies { get; set; }

        public double MeshChordHeight { get; set; }

        public double MeshFacetAngle { get; set; }

        public bool UsePartOccurrenceColor { get; set; }
    }
}
