using System;
using System.Drawing;
using System.Xml;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A 3D annotation as a recipe command carries it: text, style, placement plane and leader
    /// line, and the occurrence it points at.
    /// </summary>
    public interface IAnnotation3d
    {
        string PublishedName { get; set; }

        string AnnotationText { get; set; }

        /// <summary>
        /// The fingerprint of the component that owns the annotation.
        /// </summary>
        ICoreFingerprint OwnerComponent { get; set; }

        /// <summary>
        /// The fingerprint of the occurrence the leader line points at.
        /// </summary>
        ICoreFingerprint TargetOccurrence { get; set; }

        double TargetOccurrenceAmount { get; set; }

        Vector3d TargetOccurrenceCentroid { get; set; }

        float TextHeightInMeters { get; set; }

        Color TextColor { get; set; }

        Color FillColor { get; set; }

        Color BorderColor { get; set; }

        bool HasFillColor { get; set; }

        bool HasBorderColor { get; set; }

        Font Font { get; set; }

        float OutlineWidth { get; }

        float TextBoundsWidth { get; }

        TextHorizontalAlignment HorizontalAlignment { get; set; }

        TextVerticalAlignment VerticalAlignment { get; }

        Vector3d TextLocation { get; set; }

        Vector3d AnnotationPlaneNormal { get; }

        Vector3d AnnotationPlaneUpDirection { get; }

        Color LeaderLineColor { get; }

        Vector3d LeaderLineEndLocation { get; }

        /// <summary>Takes plane, text and leader positions and box size from the viewer's layout.</summary>
        Annotation3dLayoutData LayoutData { set; }

        void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog);
    }
}
