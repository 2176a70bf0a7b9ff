using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A GD&amp;T annotation (dimension, tolerance frame, datum, note, balloon...) of a component,
    /// with its placement points and the entities it is associated with.
    /// </summary>
    public interface ICadGdtAnnotation : ICadDisplayableChild
    {
        /// <summary>
        /// The id the annotation has in the source CAD file.
        /// </summary>
        string SourceCadId { get; }

        GdtType GdtType { get; set; }

        DimensionType DimensionType { get; set; }

        bool IsAnnotation3D { get; }

        bool IsBalloon { get; }

        IGdtOrientation Orientation { get; set; }

        double TextHeightInMeters { get; set; }

        int NumberOfLines { get; set; }

        string NominalValue { get; set; }

        string UpperTolerance { get; set; }

        string LowerTolerance { get; set; }

        ELengthUnit LengthUnit { get; set; }

        /// <summary>
        /// Annotations that belong together share a group id; empty when in no group.
        /// </summary>
        Guid GroupID { get; set; }

        Vector3d QipTextLocation { get; set; }

        Vector3d QipArrow1Location { get; set; }

        Vector3d QipArrow2Location { get; set; }

        Vector3d QipWitness1Location { get; set; }

        Vector3d QipWitness2Location { get; set; }

        Vector3d QipZExtLineEnd1 { get; set; }

        Vector3d QipZExtLineEnd2 { get; set; }

        Vector3d QipDimensionNormal { get; set; }

        List<Vector3d[]> QipEnvelope { get; set; }

        Vector3d QipSurfaceFinishLocation { get; set; }

        List<Vector3d> QipSurfaceFinishLeaders { get; set; }

        /// <summary>
        /// The entities the annotation refers to.
        /// </summary>
        IEnumerable<CoreEntityId> GdtAssociations { get; }

        int GdtAssociationCount { get; }

        void AddGdtAssociation(CoreEntityId coreId);

        void RemoveGdtAssociation(CoreEntityId coreId);

        void ClearGdtAssociations();

        /// <summary>
        /// The fingerprint that finds this annotation while it is being imported.
        /// </summary>
        ICoreFingerprint TemporaryFingerprint { get; }

        /// <summary>
        /// A copy of the annotation owned by the given component.
        /// </summary>
        ICadGdtAnnotation DeepCopy(ICadDagComponent newOwner);

        /// <summary>
        /// Names of the Qip envelopes, one per entry of QipEnvelope.
        /// </summary>
        List<string> QipEnvelopeName { get; set; }

        /// <summary>
        /// A copy of the annotation on the same component under another source id.
        /// </summary>
        ICadGdtAnnotation DeepCopy(string newSourceId);

        /// <summary>Removes imported attributes the annotation should not carry.</summary>
        void ClearUndesiredImportedAttributes(bool cleanControlCharactersFromAttributes);
    }
}
