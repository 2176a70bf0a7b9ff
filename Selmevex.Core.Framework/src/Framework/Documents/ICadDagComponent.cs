using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A part or an assembly of the product: it owns GD&amp;T, overlay text boxes, supplemental
    /// geometry and views, and is placed in the tree by its occurrences.
    /// </summary>
    public interface ICadDagComponent : ICadDagBase
    {
        /// <summary>
        /// The action that created the component; components of an action are purged with it.
        /// </summary>
        int SourceActionId { get; }

        string Layer { get; set; }

        int NumberOfPolygons { get; }

        /// <summary>
        /// The trails through the source file's product tree at which the component appears.
        /// </summary>
        IList<SourceCadIdTrail> SourceCadIdTrails { get; }

        void AddSourceCadIdTrail(SourceCadIdTrail trail);

        int UseCount { get; }

        IEnumerable<ICadComponentOccurrence> Occurrences { get; }

        IEnumerable<ICadGdtAnnotation> GdtAnnotations { get; }

        IEnumerable<ICadGdtAnnotation> GdtAnnotationsNotDeleted { get; }

        int GdtCount { get; }

        IEnumerable<ICadOverlayTextBox> OverlayTextBoxes { get; }

        IEnumerable<ICadSupplementalGeometry> SupplementalGeometry { get; }

        IEnumerable<INamedView> Views { get; }

        int ViewCount { get; }

        ICadGdtAnnotation CreateCadGdtAnnotation(string gdtId, GdtType gdtType);

        void AddGdt(ICadGdtAnnotation gdtAnnotation);

        void RemoveGdt(ICadGdtAnnotation gdtAnnotation);

        ICadOverlayTextBox CreateCadOverlayTextBox(string gdtId);

        void AddOverlayTextBox(ICadOverlayTextBox overlayTextBox);

        void RemoveOverlayTextBox(ICadOverlayTextBox overlayTextBox);

        ICadGdtAnnotation FindGdtByFingerprint(GdtFingerprint gdtFingerprint);

        ICadOverlayTextBox FindOverlayTextBoxByFingerprint(OverlayTextBoxFingerprint overlayTextBoxFingerprint);

        ICadSupplementalGeometry FindSupplementalGeometryByFingerprint(SupplementalGeometryFingerprint supplementalGeometryFingerprint);

        /// <summary>
        /// The position of the child among the children of the same kind that have an equal
        /// geometric signature.
        /// </summary>
        int FindIndexOfGeometricSignature(ICadDisplayableChild entity);

        void RemoveView(INamedView view);
        void AddView(INamedView view);
        void AddGeometry(ICadSupplementalGeometry geometry);
        /// <summary>
        /// Copies the imported attribute values of the other component onto this one.
        /// </summary>
        void CopyImportedAttributesFromComponent(ICadDagComponent fromOtherComponent);

        INamedView GetViewByName(string viewName);

        INamedView GetViewById(ViewId id);

        BBox CalculateBoundingBox(bool geometryOnly);

        /// <summary>
        /// Grows the box by the component's content placed with the given transform.
        /// </summary>
        void AddToBoundingBox(BBox boundingBox, Matrix4x4 transform, bool geometryOnly);
    

        /// <summary>Creates supplemental geometry owned by this component; it is added separately.</summary>
        ICadSupplementalGeometry CreateCadGeometry(string supplementalGeometryId, SupplementalGeometryType supplementalGeometryType);

        void RemoveSupplementalGeometry(ICadSupplementalGeometry suppGeom);
    }
}
