using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A named view: camera settings plus what it shows, hides, colours, places and flashes, all
    /// held as fingerprints so the view survives a refresh of the product.
    /// </summary>
    public interface INamedView : ICadEntity, ICameraSettings
    {
        string PublishedName { get; set; }

        string NonUniqueName { get; set; }

        bool NameWasFixed { get; set; }

        ViewId ViewId { get; }

        bool IsDefault { get; set; }

        bool IsDeleted { get; set; }

        int UpdateCount { get; }

        ICadDagComponent OwnerComponent { get; }

        ICoreFingerprint PromotedFromFingerprint { get; }

        IEnumerable<ICoreFingerprint> AllEntities { get; }

        IEnumerable<ICoreFingerprint> EntitiesToShow { get; }

        int EntitiesToShowCount { get; }

        IEnumerable<ICoreFingerprint> Flashing { get; }

        IEnumerable<Plane3d> ClippingPlanes { get; }

        IEnumerable<KeyValuePair<ICoreFingerprint, Color4f>> ColorOverride { get; }

        int ColorOverrideCount { get; }

        IEnumerable<KeyValuePair<ICoreFingerprint, PlacementInfo>> Placement { get; }

        int PlacementCount { get; }

        IList<ViewQueryInfo> Queries { get; }

        bool Equals(INamedView other);

        void GenerateNewId();

        INamedView DeepCopy(ICadDocument newOwnerDocument);
        INamedView DeepCopy(ICadDagComponent newOwnerComponent);
        /// <summary>
        /// Replaces a fingerprint of a collapsed occurrence wherever the view uses it.
        /// </summary>
        void ReplaceCollapsedFingerprint(ICoreFingerprint searchFp, ICoreFingerprint replaceFp);

        INamedView DeepCopy(ICadDocument newOwnerDocument, ICadDagComponent newOwnerComponent);

        INamedView DeepCopyAndPreserveId(ICadDocument newOwnerDocument);

        void AddEntityToShow(ICoreFingerprint fp);

        bool RemoveEntityToShow(ICoreFingerprint fp);

        bool IsEntityInHideShowCollection(ICoreFingerprint fp);

        /// <summary>Adds every entity the view shows to the given set (value true).</summary>
        void CollectAllShowEntities(Dictionary<ICoreFingerprint, bool> showEntities);

        PlacementInfo GetPlacement(ICoreFingerprint fp);

        void AddMissingFingerprintInformation(ICadProduct product);

        void FixFingerprintEntityIds(ICadProduct product);

        void ReplaceColorOverrideFingerprint(ICoreFingerprint originalFingerprint, ICoreFingerprint newFingerprint);

        void ReplacePlacementFingerprint(ICoreFingerprint originalFingerprint, ICoreFingerprint newFingerprint);

        void ReplacePromotedFromFingerprint(ICoreFingerprint newFingerprint);

        bool RemoveAnnotations(Func<ICadGdtOccurrence, bool> qualifierFunc, IHideableEntityProvider fingerprintResolver);

        void OptimizeAndTrackVisibleOccurrences(ICadDocument cadDocument, Dictionary<ICadComponentOccurrence, ICadComponentOccurrence> assemblyOccurrencesWithNoGeometry, MapMap<ICadOccurrence, string, bool> occurrenceToViewNamesMap, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap, HashSet<int> actionIdsToIgnore);

        INamedView TransformWithRespectToOwnerOccurrence(ICadComponentOccurrence ownerOccurrence, ICadProduct product);

        void Refresh(ICadProduct product, ICommandArgs args, ref ICommandOutputArgs outputArgs, bool isUpdateRecipe);

        /// <summary>
        /// Adds a section plane that clips the model in this view.
        /// </summary>
        void AddClippingPlane(Plane3d plane);

        /// <summary>
        /// Places the entity with the fingerprint differently in this view (e.g. exploded).
        /// </summary>
        void AddPlacement(ICoreFingerprint fp, PlacementInfo placementInfo);

        /// <summary>
        /// Moves the camera back along its direction so that the box fills the view.
        /// </summary>
        void CameraFitToBbox(BBox bbox);

        int ClippingPlaneCount { get; }

        void ClearEntitiesToShow();
    
        // Members the workstation calls (NamedView has them).
        void AddColorOverride(ICoreFingerprint fp, Color4f color);
        void AddQuery(ViewQueryInfo queryInfo);
        int AnnotationCount { get; }
        IEnumerable<ICadAnnotation> Annotations { get; }
        Selmevex.Core.Framework.Utility.Math.BBox CapturedSelectionBoundingBox { get; set; }
        void ClearAnnotations();
        void ClearClippingPlanes();
        void ClearColorOverrides();
        void ClearFlashingStates();
        void ClearPlacedOccurrencesAndCoordinateSystems();
        void ClearQueries();
        BoxClippingPlaneInfo ClippingPlaneInfo { get; set; }
        bool EqualsIgnoreCameraAndPlacement(INamedView otherView, ICadProduct product);
        bool IsLegacyHideView { get; set; }
        bool RemovePlacedOccurrenceAndCoordinateSystem(ICoreFingerprint fingerPrint);
        void RemoveQuery(int queryActionId);
        RenderMode RenderMode { get; set; }
        void SetFlashing(ICoreFingerprint fingerprint, bool state);
        void UpdateViewShowList(ICadDocument document, IEvaluatedNamedView evaluatedView, bool checkCollapseRule, HashSet<int> actionIdsToIgnore);
        int VisibilityUpdateCount { get; }
    }
}
