using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Options of a Collada export, set from ColladaFileFormatExportPreferences and named options.
    /// The defaults are those of the preferences: millimeters, triangles, empty assemblies left out.
    /// </summary>
    public class ColladaExportOptions : ExportOptions
    {
        /// <summary>
        /// The length unit the coordinates are written in; the document itself is in meters.
        /// </summary>
        public ELengthUnit DesiredLengthUnit { get; set; } = ELengthUnit.Millimeter;

        /// <summary>
        /// Write each mesh face as triangle strips instead of single triangles.
        /// </summary>
        public bool CreateTriangleStrips { get; set; }

        /// <summary>
        /// Place the nodes by the default view's displaced occurrence placements.
        /// </summary>
        public bool UseDefaultViewPlacements { get; set; }

        /// <summary>
        /// Leave out assemblies that hold nothing visible.
        /// </summary>
        public bool HideEmptyAssemblies { get; set; } = true;

        /// <summary>
        /// Export a copy of the product turned 90 degrees about X (Y up becomes Z up).
        /// </summary>
        public bool Rotate90AboutX { get; set; }

        /// <summary>
        /// Export a copy of the product regrouped into one assembly per part layer.
        /// </summary>
        public bool RestructureByLayer { get; set; }
    }
}
