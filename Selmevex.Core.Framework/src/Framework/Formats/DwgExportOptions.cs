using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Options of a DWG export, set from the format's named options. The defaults are those of
    /// the DWG export preferences.
    /// </summary>
    public class DwgExportOptions : ExportOptions
    {
        /// <summary>
        /// The unit the drawing is written in; the document itself is in meters.
        /// </summary>
        public ELengthUnit LengthUnit { get; set; } = ELengthUnit.Inch;

        public EDwgPartMeshType PartMeshType { get; set; } = EDwgPartMeshType.Faces3D;

        public EDwgColorType ColorType { get; set; } = EDwgColorType.ByIndex;

        public EDwgFaceColorScheme FaceColorScheme { get; set; } = EDwgFaceColorScheme.ByPart;

        public EDwgSaveVersion SaveVersion { get; set; } = EDwgSaveVersion.AutoCAD_2010;

        /// <summary>
        /// Turn the model 90 degrees about X, so that Y up becomes Z up.
        /// </summary>
        public bool Rotate90AboutX { get; set; }

        /// <summary>
        /// Write each part once as a block and place it by block references.
        /// </summary>
        public bool UseBlockReferences { get; set; } = true;

        /// <summary>
        /// Faces meeting at less than this angle get a hidden edge between them.
        /// </summary>
        public double HiddenEdgeAngleInDegrees { get; set; } = 0.5;

        /// <summary>
        /// Place the parts by the default view's displaced occurrence placements.
        /// </summary>
        public bool UseDefaultViewPlacements { get; set; }
    }
}
