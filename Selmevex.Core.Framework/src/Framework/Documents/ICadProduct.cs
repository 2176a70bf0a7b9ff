using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The product side of a CAD document: parts, assemblies, instances, the occurrence tree,
    /// annotations, views, animations, queries and planning data, with lookups by id and by
    /// fingerprint.
    /// </summary>
    public interface ICadProduct : IHideableEntityProvider, IFastEntityProvider
    {
        ICadEntity Workspace { get; }

        ICadAssembly RootAssembly { get; set; }

        ICadAssembly CreateRootAssembly();

        /// <summary>
        /// Creates the root assembly with the given id; throws when there is one already.
        /// </summary>
        ICadAssembly CreateRootAssemblyAndForceSetId(int id);

        /// <summary>
        /// The first instance with this name, or null.
        /// </summary>
        ICadInstance InstanceByName(string name);

        /// <summary>
        /// The only part with this name, or null when none or several have it.
        /// </summary>
        ICadPart PartByNameUnique(string name);

        ICadAssemblyOccurrence RootOccurrence { get; }

        ICadDagComponent RootComponentForExport { get; }

        IEnumerable<ICadEntity> AllEntities { get; }

        IEnumerable<ICadEntity> AllEntitiesExceptOccurrences { get; }

        ICadOccurrence[] AllOccurrencesExceptRoot { get; }

        IEnumerable<ICadComponentOccurrence> Occurrences { get; }
        IEnumerable<ICadComponentOccurrence> OccurrencesNotDeleted { get; }

        int OccurrenceCount { get; }

        IEnumerable<ICadPart> Parts { get; }

        IEnumerable<ICadAssembly> Assemblies { get; }

        IEnumerable<ICadInstance> Instances { get; }

        IEnumerable<ICadGdtAnnotation> GdtAnnotations { get; }

        IEnumerable<ICadSupplementalGeometry> SupplementalGeometry { get; }

        IList<INamedView> Views { get; }

        IEnumerable<INamedView> UserDefinedViews { get; }

        IEnumerable<INamedView> ImportedViews { get; }

        IEnumerable<QueryInfo> Queries { get; }

        InspectionPlanningInfo InspectionPlanning { get; set; }

        ProcessPlanningInfo ProcessPlanning { get; set; }

        event EventHandler<EntityIdEventArgs> OccurrenceAdded;

        ICadAssembly CreateCadAssembly();

        ICadInstance CreateCadInstance();
        ICadPart CreateCadPart();
        /// <summary>
        /// A new part with the given id, or with a newly allocated one for null.
        /// </summary>
        ICadPart CreateCadPart(int? id);
        /// <summary>
        /// A copy of the document sharing the parts' heavy data; the flag also copies user views,
        /// animations, the process plan and occurrence override colours.
        /// </summary>
        ICadDocument ShallowCopy(bool copyUserDefinedViewsAndAnimationsAndProcessPlanAndOverrideColors);
        /// <summary>
        /// The override colours of the occurrences, keyed by breadcrumb path.
        /// </summary>
        Dictionary<CadDocBreadCrumbPath, Color4f> GetOccurrenceOverrideColorMap();
        /// <summary>
        /// Sets the override colours of the occurrences found at the map's breadcrumb paths.
        /// </summary>
        void ApplyOccurrenceOverrideColorMap(Dictionary<CadDocBreadCrumbPath, Color4f> breadCrumbToOverrideColorMap);
        /// <summary>
        /// The occurrence of this product that matches an occurrence of another copy of it, or null.
        /// </summary>
        ICadComponentOccurrence FindMatchingOccurrence(ICadComponentOccurrence otherOccurrence);

        INamedView CreateNamedView(string name, RenderMode renderMode, int creatingActionId, ICadDagComponent ownerComponent);

        void AddPart(ICadPart part);

        void AddBody(ICadBody bod);

        void AddGdt(ICadGdtAnnotation gdt);

        void RemoveGdt(ICadGdtAnnotation gdt);

        void AddSupplementalGeometry(ICadSupplementalGeometry sup);

        void RemoveSupplementalGeometry(ICadSupplementalGeometry sup);

        void AddOverlayTextBox(ICadOverlayTextBox overlayTextBox);

        void RemoveOverlayTextBox(ICadOverlayTextBox overlayTextBox);

        void CheckForUniqueId(int entityId);

        ICadPart CopyCadPart(ICadPart sourcePart, string newName, string newPublishedName, int newActionId, bool copyAll);

        ICadAssembly CopyOriginalAssembly(ICadAssembly sourceAssembly, bool copyAll);

        void RemovePart(ICadPart part);

        void RemoveAssembly(ICadAssembly assembly);

        void RemoveInstance(ICadInstance instance);

        void RemoveComponentsAndDanglingInstances(HashSet<int> componentIds);

        void Purge(IList<ICadEntity> deadEntities, int actionIdHint);

        void RebuildOccurrenceTree();

        /// <summary>
        /// Adds occurrences for root children that have none yet; rebuilds when there is no tree.
        /// </summary>
        void RefreshOccurrenceTree();

        int AssemblyCount { get; }

        void RebuildFastNameIndex();

        void ClearFastNameIndex();

        int FindIndexOfName(ICadDagBase inEntity);

        ICadDagComponent ComponentById(int componentId);

        ICadPart PartById(int partId);

        ICadAssembly AssemblyById(int assemblyId);

        ICadComponentOccurrence OccurrenceById(int occurrenceId);

        ICadGdtAnnotation GdtAnnotationById(int componentId, int gdtId);

        ICadEntity FindEntityByCoreEntityId(CoreEntityId coreId);

        ICadInstance InstanceById(int instanceId);

        ICadChildOccurrence ChildOccurrenceById(int childOccurrenceId);

        ICadComponentOccurrence OccurrenceByBreadcrumb(IList<int> path);

        IEnumerable<ICadEntity> EntitiesByActionId(int actionId, EntityType entityTypeFlags);

        int GetOccurrenceCountForEntity(int entityId);

        IEnumerable<ICadComponentOccurrence> GetOccurrencesForEntity(int entityId);

        IEnumerable<ICadChildOccurrence> GetChildOccurrencesForEntity(int entityId);

        HashSet<int> GetOccurrencesThatAreUnavailableDueToCollapse();

        Dictionary<ICadEntity, List<EntityUsage>> GetOccurrenceUsagesIgnoringLegalCollapseViewsUnderSpecifiedAssemblyOccurrences(IEnumerable<ICadAssemblyOccurrence> assemblyOccurrences, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap);

        ICadDagBase DagEntityByFingerprint(ICoreFingerprint fingerprint);

        ICadEntity FindEntityByFingerprint(ICoreFingerprint fingerprint);

        ICadEntity FindEntityByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode);

        ICadPart FindPartByFingerprint(ICoreFingerprint fingerprint);

        ICadAssembly FindAssemblyByFingerprint(ICoreFingerprint fingerprint);

        ICadInstance FindInstanceByFingerprint(ICoreFingerprint fingerprint);

        ICadComponentOccurrence FindOccurrenceByPath(IEnumerable<InstanceFingerprint> occurrencePath, out bool isGoodMatch);

        ICadEntity FindGdtByFingerprint(ICoreFingerprint fingerprint);

        ICadEntity FindOverlayTextBoxByFingerprint(ICoreFingerprint fingerprint);

        IFingerprintable FindFingerprintableByFingerprint(ICoreFingerprint fingerprint);

        IFingerprintable FindFingerprintableByCoreEntityId(CoreEntityId coreId);

        bool DoBothFingerprintsReferToTheSameEntity(ICoreFingerprint fp1, ICoreFingerprint fp2);

        ICadGdtAnnotation FindGdtAnnotationByName(int componentId, string name);

        ICadOverlayTextBox FindOverlayTextBoxByName(int componentId, string name);

        float GdtTextHeightInMeters(ICadGdtAnnotation gdt);

        float RootTextHeightInMeters();

        DynamicAttributeId AddImportedAttributeValue(ICadEntity objectContext, DynamicAttributeId attributeId, Type dataType, int importingActionId, IEnumerable<DynamicAttributeId> potentialConflicts);

        void PreserveAttributeValues();

        void SetOfflineAttributeValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object attributeValue);

        void AssociateActionIdWithFormatId(int actionId, FormatId formatId);

        IDynamicObject GetTopLevelObject(DynamicObjectTypeId objectTypeId);

        IEnumerable<IDynamicObject> GetDynamicObjectCollectionForEditingSession(DynamicObjectTypeId dynamicObjectTypeId);

        void AddUserDefinedView(INamedView view);

        void ReplaceUserDefinedView(INamedView view);

        void RemoveUserDefinedView(int actionId);

        void SortUserDefinedViews(int[] actionIdSortOrder);

        void AutoAssignDefaultView();

        INamedView GetViewById(ViewId viewId);

        INamedView GetAViewForGdtOccurrence(ICadGdtOccurrence gdtOccurrence);

        INamedView GetFirstViewContainingOccurrence(ICadOccurrence occurrence);

        IEvaluatedNamedView GenerateEvaluatedNamedView(INamedView view, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap);

        void AddAnimation(IAnimationSequence animationSequence);

        void ReplaceAnimation(IAnimationSequence animationSequenceReplacement);

        void RemoveAnimation(AnimationSequenceId animationSequenceId);

        void OrderAnimations(List<AnimationSequenceId> order);

        int GetAnimationFrameCount(AnimationSequenceId animationSequenceId);

        int GetAnimationUpdateCount(AnimationSequenceId animationSequenceId);

        void CopyAnimationSequencesForCollapse(ICadDocument targetDocument);

        void ReplaceQueryInfo(IEnumerable<QueryInfo> queryInfoReplacement);

        void SetQueryRefreshWarning(int queryId, string message);

        void ResetAllQueryRefreshWarnings();

        int PartCount { get; }

        /// <summary>
        /// Every part and assembly of the product.
        /// </summary>
        IEnumerable<ICadDagComponent> Components { get; }

        /// <summary>
        /// Records the representative text height of the annotations one import brought in.
        /// </summary>
        void AddGdtTextHeightInMeters(int actionId, float textHeightInMeters);

        BBox BoundingBox { get; }

        /// <summary>The bounding box of the parts' geometry only (no annotations or views).</summary>
        BBox BoundingBoxGeometryOnly { get; }

        IEnumerable<ICadGdtAnnotation> GdtAnnotationsNotDeleted { get; }

        IEnumerable<ICadSupplementalGeometry> SupplementalGeometryNotDeleted { get; }

        /// <summary>The product's view of that name, or null.</summary>
        INamedView GetViewByName(string viewName);

        IEnumerable<ICadChildOccurrence> AllNonComponentOccurrences { get; }

        IEnumerable<ICadAssembly> CollapsedAssemblies { get; }

        string GenerateNextViewName();

        IEvaluatedAnimationSequence GetAnimation(AnimationSequenceId animationSequenceId);

        IEvaluatedAnimationFrame GetAnimationFrameById(AnimationSequenceId animationSequenceId, ViewId containedViewId);

        IEvaluatedAnimationFrame GetAnimationFrameById(ViewId containedViewId);

        INamedView GetDefaultView();

        string GetQueryWarning(int queryId);

        INamedView GetUserCreatedViewById(ViewId viewId);

        ICadViewOccurrence GetViewOccurrenceById(int viewOccurrenceId);

        bool HasAnyData { get; }

        IEnumerable<ICadOverlayTextBox> OverlayTextBoxes { get; }
    }
}
