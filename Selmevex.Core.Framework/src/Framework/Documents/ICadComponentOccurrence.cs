using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// One occurrence of a part or sub-assembly in the occurrence tree, with the child
    /// occurrences of its GD&amp;T, views, supplemental geometry, bodies and overlay text boxes.
    /// </summary>
    public interface ICadComponentOccurrence : ICadOccurrence
    {
        ICadDagComponent DagComponent { get; set; }

        /// <summary>
        /// The instance that places this occurrence; null for the root.
        /// </summary>
        ICadInstance Instance { get; set; }

        CadDocBreadCrumbPath BreadCrumbPath { get; }

        /// <summary>
        /// The source CAD ids of the instances from the root down to this occurrence; null when
        /// one of them has none.
        /// </summary>
        SourceCadIdTrail SourceCadIdTrail { get; }

        Matrix4x4 InstanceTransform { get; }

        bool IsSelfDeleted { get; }

        bool IsCoveredByCollapseAssembly { get; }

        bool IsRootOfCollapseTree { get; }

        bool Matches(CadDocBreadCrumbPath path, ICadDagComponent occurrenceComponent, ICadInstance parentInstance);

        int GetDepth();

        Matrix4x4 GetFullyResolvedTransform();
        /// <summary>
        /// The instance transform as displaced by the default view's placement; the plain
        /// instance transform when there is no default view.
        /// </summary>
        Matrix4x4 GetDisplacedTransformInDefaultView();

        Vector3d GetCentroidInWcs();

        IEnumerable<ICadComponentOccurrence> GetSubtreeComponentOccurrences();

        IEnumerable<ICadChildOccurrence> ChildNodes { get; }

        IEnumerable<ICadGdtOccurrence> GdtNodes { get; }

        IEnumerable<ICadViewOccurrence> ViewNodes { get; }

        IEnumerable<ICadSupplementalGeometryOccurrence> SupplementalGeometryNodes { get; }

        IEnumerable<ICadBodyOccurrence> BodyNodes { get; }

        IEnumerable<ICadOverlayTextBoxOccurrence> OverlayTextBoxNodes { get; }

        void AddGdtOccurrence(ICadGdtOccurrence gdtOccurrence);

        void AddViewOccurrence(ICadViewOccurrence viewOccurrence);

        void AddSupplementalGeometryOccurrence(ICadSupplementalGeometryOccurrence supplementalOccurrence);

        void AddBodyOccurrence(ICadBodyOccurrence body);

        void AddOverlayTextBoxOccurrence(ICadOverlayTextBoxOccurrence overlayTextBoxOccurrence);

        ICadChildOccurrence GetChildOccurrenceById(int childOccurrenceId);

        ICadGdtOccurrence GetGdtOccurrenceByGdtId(int gdtId);

        ICadSupplementalGeometryOccurrence GetSupplementalGeometryOccurrenceBySupplementalId(int supId);

        ICadBodyOccurrence GetBodyOccurrenceByBodyId(int bodyId);

        ICadOverlayTextBoxOccurrence GetOverlayTextBoxOccurrenceByOverlayTextBoxId(int overlayTextBoxId);

        ICadEntity FindGdtOccurrenceByFingerprint(GdtOccurrenceFingerprint gdtOccurrenceFingerprint);

        ICadEntity FindViewOccurrenceByFingerprint(ViewOccurrenceFingerprint viewOccurrenceFingerprint);

        ICadEntity FindSupplementalGeometryOccurrenceByFingerprint(SupplementalGeometryOccurrenceFingerprint supplementalGeometryOccurrenceFingerprint);

        ICadEntity FindOverlayTextBoxOccurrenceByFingerprint(OverlayTextBoxOccurrenceFingerprint overlayTextBoxOccurrenceFingerprint);

        /// <summary>
        /// Removes the child occurrences marked stale and returns them.
        /// </summary>
        IEnumerable<ICadChildOccurrence> RemoveStaleChildOccurrences();

        /// <summary>The ids from the root assembly down to this occurrence (instance, then definition).</summary>
        IList<int> BreadCrumb { get; }
    }
}
