using Selmevex.Core.Framework.Kernel;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Options of a 3D XML export, set from the format's preferences and named options. All of
    /// them are off by default.
    /// </summary>
    public class Ds3dXmlExportOptions : ExportOptions
    {
        /// <summary>
        /// Export a copy of the product regrouped into one assembly per part layer.
        /// </summary>
        public bool RestructureByLayer { get; set; }

        /// <summary>
        /// Take each instance matrix from the default view's displaced occurrence placements
        /// instead of the instance's own transform.
        /// </summary>
        public bool UseDefaultViewPlacements { get; set; }

        /// <summary>
        /// Export a copy of the product turned 90 degrees about X (Y up becomes Z up).
        /// </summary>
        public bool Rotate90AboutX { get; set; }
    }
}
