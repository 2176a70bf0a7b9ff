/*
 * Holds the state of one loaded CAD model and the content attached to it, including id-keyed
 * indexes of annotations, supplemental geometry, views, bodies and overlay text boxes,
 * user-defined views, saved queries and import/export reports keyed by action id. View lists are
 * built on demand by merging user-defined views with views imported from parts and assemblies, and
 * imported views are shown only if they are not deleted and have a live child occurrence.
 * Attribute export walks the requested entity kinds, dynamic object type by type, into one map
 * from entity id to its attribute values. Each instance takes a distinct process-wide Id when
 * constructed, and HasBeenCopied compares against that Id. Dispose releases inspection-plan
 * bitmaps before calling Clear.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Primitives;
using System.Linq;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using System.ComponentModel;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.CadDataStructures;
using System.Threading;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;
	
namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
	/// Implementation of ICadDocument specifically designed to work with the Catalyst CAD Connectors.
	/// </summary>
	[XmlRoot("CgxFileFormat")]
    public partial class CadDocument : MarshalByRefObject, ICadDocument, IDocument, IDisposable, ICadProduct, IHideableEntityProvider, IFastEntityProvider, IXmlSerializable
    {
        #region Fields

        /// <summary>
        /// Shared by every instance and bumped atomically in the constructor, so documents built on
        /// different threads still get distinct Ids, starting at 1.
        /// </summary>
        private static int documentIdCounter;
        
        /// <summary>
        /// The counts of the fingerprinted part, assembly and instance collections are summed to
        /// pre-size the result map in GetAttributeData.
        /// </summary>
        private readonly FingerprintedCollection<ICadAssembly> allAssemblies = new FingerprintedCollection<ICadAssembly>();
        private readonly FingerprintedCollection<ICadInstance> allInstances = new FingerprintedCollection<ICadInstance>();
       
       
        private readonly FingerprintedCollection<ICadPart> allParts = new FingerprintedCollection<ICadPart>();
        
        
        
        
        
        private ICadOccurrence[] allOccurrencesExceptRoot;

        private CadDocAssembly rootDagAssembly;
        /// <summary>
        /// While this is null, AllEntities returns only non-occurrence entities and does not append
        /// any occurrences.
        /// </summary>
        private CadDocAssemblyOccurrence rootOccurrence;

        private Dictionary<ICadDagBase, int> partNameIndexMap;
        private Dictionary<ICadDagBase, int> instanceNameIndexMap;
        private Dictionary<ICadDagBase, int> assemblyNameIndexMap;

        private const string RootAssemblyPublishedName = "root";
        private const string DefaultViewNameBase = "View";

        /// <summary>
        /// When null, PreserveOccurrenceAttributesIfNeeded does nothing; otherwise its occurrences
        /// are the source whose imported attributes are copied onto matching occurrences here.
        /// </summary>
        private ICadDocument originalCadDocument;
        /// <summary>
        /// Dispose walks this plan to release each record's original bitmap before dropping the
        /// reference.
        /// </summary>
        private InspectionPlanningInfo inspectionPlanning;
                    
        /// <summary>
        /// User-defined views always come first in Views and skip the deleted and live-occurrence
        /// filter that imported views must pass.
        /// </summary>
        private readonly List<INamedView> allUserDefinedViews = new List<INamedView>();
                
        /// <summary>
        /// Built once in the constructor; its model resolves the document through a callback
        /// returning this instance and reads values through GetOfflineValue.
        /// </summary>
        private readonly CadDocument.ImportedAttributeDataConnector importedAttributeDataConnector;
        
        private readonly Dictionary<AnimationSequenceId, IAnimationSequence> allAnimations = new Dictionary<AnimationSequenceId, IAnimationSequence>();
        private readonly List<IAnimationSequence> orderedAnimations = new List<IAnimationSequence>();

        /// <summary>
        /// Starts as an empty plan with an invalid attribute id rather than null, so readers can
        /// use it before any process planning data is loaded.
        /// </summary>
        private ProcessPlanningInfo processPlanning = new ProcessPlanningInfo(DynamicAttributeId.InvalidId, null, new Dictionary<LinkingText, ProcessStepEvaluatedAdditionalSceneInfo>());
        #endregion

        #region Constructors
        
		/// <summary>
		/// Constructor.
		/// </summary>
        public CadDocument()
		{           
            Id = Interlocked.Increment(ref documentIdCounter);

            // The workspace id comes from the document's own entity id allocator, which is
            // separate from the static counter that produced Id above.
            Workspace = new Workspace(this, AllocateNewId());

            evaluatedAnimationSequenceGenerator = new EvaluatedAnimationSequenceGenerator(this);

            // Created last, after the animation generator; the lambda captures this, so the model
            // reaches the document lazily rather than holding a value computed during
            // construction.
            this.importedAttributeDataConnector = new CadDocument.ImportedAttributeDataConnector(
                new AttributeDataConnectorModel(null, 
                    () => this, 
                    GetOfflineValue));
        }

        #endregion

        #region Events

        public event EventHandler<DocUpdateArgs> DocumentModified;
        public event EventHandler<EntityIdEventArgs> OccurrenceAdded;
        public event EventHandler<RemoveOccurrenceEventArgs> OccurrenceRemoved;
        public event EventHandler<EventArgs> RootOccurrenceCreated;
        public event EventHandler<EntityIdEventArgs> DagEntityAdded;
        public event EventHandler<EntityIdEventArgs> DagEntityRemoved;

        #endregion

        public ICadEntity Workspace { get; private set; }

        /// <summary>
        /// The root occurrence alone does not count; at least one occurrence below it is needed for
        /// this to be true.
        /// </summary>
        public bool Has3DData
        {
            get
            {
                return GetProduct().AllOccurrencesExceptRoot.Length != 0;
            }
        }

        /// <summary>
        /// True if any one of the three sources holds content: attached documents, attributes
        /// imported onto the workspace, or attached files.
        /// </summary>
        public bool HasNon3DData
        {
            get
            {
                return DocumentCount > 0 || this.Workspace.ImportedAttributeCount > 0 || files.Count > 0;
            }
        }

        /// <summary>
        /// Returns true on the first attached document that has a PDF path, and false when no
        /// documents are attached or none has one.
        /// </summary>
        public bool HasPdfData
        {
            get
            {
                if (DocumentCount > 0)
                {
                    foreach (ICadDocDocument document in documents)
                    {
                        if (document.PathToPdfFile != null)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Every constructor call takes a new Id, so a differing Id means OriginalCadDocument is
        /// another instance than this one.
        /// </summary>
        public bool HasBeenCopied
        {
            get
            {
                return OriginalCadDocument.Id != Id;
            }
        }

        /// <summary>
        /// Bitmaps are released while the plan is still reachable, then the field is nulled, so a
        /// second Dispose skips that step and only calls Clear again.
        /// </summary>
        public void Dispose()
		{

            if (this.inspectionPlanning != null)
            {
                foreach (EvaluatedInspectionPlanningRecord record in this.inspectionPlanning.InspectionPlan)
                {
                    record.KillOriginalBitmap();
                }
                
                this.inspectionPlanning = null;
            }
            
            Clear();
		}
		
		private readonly Dictionary<CacheKey, OfflineValue> offlineValues = new Dictionary<CacheKey, OfflineValue>();
		
		/// <summary>
		/// These id-keyed indexes are pre-sized to 20000 entries to limit rehashing on large
		/// models; the Add methods overwrite an entry with the same id, and the Remove methods
		/// ignore ids that are absent.
		/// </summary>
		private readonly Dictionary<int, ICadGdtAnnotation> gdtIdToGdtIndex = new Dictionary<int, ICadGdtAnnotation>(20000);
		private readonly Dictionary<int, ICadSupplementalGeometry> supIdToSupIndex = new Dictionary<int, ICadSupplementalGeometry>(20000);
		private readonly Dictionary<int, INamedView> viewIdToViewIndex = new Dictionary<int, INamedView>(20000);
		private readonly Dictionary<int, ICadBody> bodIdToBodIndex = new Dictionary<int, ICadBody>(20000);
        private readonly Dictionary <int, ICadOverlayTextBox> overlayTextBoxIdToOverlayTextBoxIndex = new Dictionary<int, ICadOverlayTextBox>(20000);
		
		private readonly FingerprintedCollection<ICadComponentOccurrence> allComponentOccurrences = new FingerprintedCollection<ICadComponentOccurrence>();
        private readonly ListMap<int, ICadComponentOccurrence> entityToOccurrencesMap = new ListMap<int, ICadComponentOccurrence>(20000);
        private readonly Dictionary<int, int> childOccurrenceIdToParentMap = new Dictionary<int, int>();
        private readonly ListMap<int, ICadChildOccurrence> childEntityIdToChildOccurrenceMap = new ListMap<int, ICadChildOccurrence>(20000);
        
		/// <summary>
		/// The documents and files here feed HasNon3DData, and the documents also feed HasPdfData.
		/// </summary>
		private FingerprintedCollection<ICadDocDocument> documents = new FingerprintedCollection<ICadDocDocument>();
        private List<ICadDocFile> files = new List<ICadDocFile>();

        private readonly Dictionary<ICoreFingerprint, IEnumerable<OfflineAttributeValue>> occurrenceOriginalAttributeBuffer = new Dictionary<ICoreFingerprint, IEnumerable<OfflineAttributeValue>>(10000);
        
        /// <summary>
        /// SetHighestAllocatedId forwards to this generator.
        /// </summary>
        private readonly CadDocIdGenerator cadDocIdGenerator = new CadDocIdGenerator();

        /// <summary>
        /// Initialized by parsing ApplicationInfo.AppVersionText with System.Version, so
        /// construction throws if that text is not a valid version string.
        /// </summary>
        public Version Version { get; private set; } = new Version(ApplicationInfo.AppVersionText); // version that this file was saved with or NULL if new

        /// <summary>
        /// Holds at most one report per action id; adding a second report with the same ActionId
        /// replaces the first.
        /// </summary>
        private readonly Dictionary<int, ImportExportReport> importExportReportsIndexedByActionId = new Dictionary<int, ImportExportReport>();

        /// <summary>
        /// Uses indexer assignment, so a report for an existing action id overwrites the stored one
        /// instead of throwing.
        /// </summary>
        public void AddImportExportReport(ImportExportReport report)
        {
            this.importExportReportsIndexedByActionId[report.ActionId] = report;
        }

        /// <summary>
        /// Removes whatever report is stored under the given report's ActionId, even if it is a
        /// different instance, and returns false if nothing was stored.
        /// </summary>
        public bool RemoveImportExportReport(ImportExportReport report)
        {
            return importExportReportsIndexedByActionId.Remove(report.ActionId);
        }

        /// <summary>
        /// Returns null when no report exists for the action id.
        /// </summary>
        public ImportExportReport GetImportExportReport(int actionId)
        {
            ImportExportReport result;
            this.importExportReportsIndexedByActionId.TryGetValue(actionId, out result);
            return result;
        }

        /// <summary>
        /// If the report doesn't exist, one will be created.  Useful for setting riffed flags without worrying about
        /// if a report has already been created for the action.  This avoids having to check for report existence
        /// and creates the report on demand.
        /// </summary>
        /// <param name="actionId">ActionId of report to retrieve.</param>
        /// <returns>ImportExportReport.</returns>
        public ImportExportReport GetOrCreateImportExportReport(int actionId)
        {
            // A new report is registered before it is returned, so later calls for the same id get
            // the same instance back.
            ImportExportReport result;
            if (!importExportReportsIndexedByActionId.TryGetValue(actionId, out result))
            {
                result = new ImportExportReport { ActionId = actionId };
                this.AddImportExportReport(result);
            }
            return result;
        }
        
        /// <summary>
        /// Sorted by Description every time it is enumerated, so it reflects reports added or
        /// removed since the last read.
        /// </summary>
        public IEnumerable<ImportExportReport> ImportExportReports
        {
            get
            {
                return this.importExportReportsIndexedByActionId.Values.OrderBy(r => r.Description);
            }
        }
        private readonly Dictionary<int, FormatId> actionIdToFormatIdMap = new Dictionary<int, FormatId>();

        /// <summary>
        /// Builds a new list on each read, with user-defined views first and then the filtered
        /// imported views. The read-only wrapper keeps callers from changing the document's own
        /// list.
        /// </summary>
        public IList<INamedView> Views
        {
            get
            {
                var views = new List<INamedView>(allUserDefinedViews);
                views.AddRange(ImportedViews.Where(v => !v.IsDeleted && GetChildOccurrencesForEntity(v.Id).Any(o => !o.IsDeleted)));
                return views.AsReadOnly();
            }
        }

        public IEnumerable<INamedView> UserDefinedViews
        {
            get 
            {
                return allUserDefinedViews.AsReadOnly();
            }
        }

        /// <summary>
        /// Collects the views of every component, parts before assemblies, and sorts them by Id.
        /// For example, ids 7 and 3 on a part and 5 on an assembly come out as 3, 5, 7. Deleted
        /// views are not filtered here, unlike in Views.
        /// </summary>
        public IEnumerable<INamedView> ImportedViews
        {
            get 
            {
                return this.Components.SelectMany(c => c.Views).Select(c => new {v = c}).OrderBy(a => a.v.Id).Select(a => a.v);
            }
        }

        /// <summary>
        /// Only views owned by RootComponentForExport are included, with the same deleted and
        /// live-occurrence filter as Views; an empty array is returned when there is no root
        /// component.
        /// </summary>
        public IEnumerable<INamedView> ImportedTopLevelViews
        {
            get
            {
                if (this.RootComponentForExport == null)
                {
                    return new INamedView[0];
                }
                return this.RootComponentForExport.Views.Where(v => !v.IsDeleted && GetChildOccurrencesForEntity(v.Id).Any(o => !o.IsDeleted)).OrderBy(v => v.Id);
            }
        }

        /// <summary>
        /// Imported top-level views come first and user-defined views follow.
        /// </summary>
        public IEnumerable<INamedView> TopLevelViews
        {
            get { return this.ImportedTopLevelViews.Concat(this.UserDefinedViews); }
        }

        /// <summary>
        /// Both sequences are evaluated again and fully counted on every read.
        /// </summary>
        public int TopLevelViewCount
        {
            get { return this.ImportedTopLevelViews.Concat(this.UserDefinedViews).Count(); }
        }
        
        /// <summary>
        /// ReplaceQueryInfo replaces the whole list at once; entries are never merged.
        /// </summary>
        private readonly List<QueryInfo> queries = new List<QueryInfo>();

        private readonly Dictionary<int, string> queryRefreshWarnings = new Dictionary<int, string>();
  	
  	
        /// <summary>
        /// Matches on ViewId rather than on reference or Id, and does not apply the deleted filter,
        /// so a deleted view on the root component still counts as top-level.
        /// </summary>
        public bool IsTopLevelView(INamedView view)
        {
            return (this.RootComponentForExport != null && this.RootComponentForExport.Views.Any(v => v.ViewId == view.ViewId)) ||
                this.allUserDefinedViews.Any(v => v.ViewId == view.ViewId);
        }
        
		private readonly Dictionary<int, float> textHeightInMetersDictionary = new Dictionary<int, float>();
        
        /// <summary>
        /// The caller supplies the subtree map, so several evaluated views built from the same map
        /// share it, as GetAViewForGdtOccurrence does.
        /// </summary>
        public IEvaluatedNamedView GenerateEvaluatedNamedView(INamedView view, Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            return new EvaluatedNamedView(view, this, occurrenceIdToSubTreeMap);
        }
        
        /// <summary>
        /// The as-cast returns null when the occurrence found under the id is not a GDT occurrence.
        /// </summary>
        public ICadGdtOccurrence GetGdtOccurrenceById(int gdtOccurrenceId)
        {
            var gdt = this.ChildOccurrenceById(gdtOccurrenceId) as ICadGdtOccurrence;
            if (gdt != null)
            {
                return gdt;
            }
            return null;
        }
        /// <summary>
        /// Like the GDT lookup, the as-cast yields null when the occurrence found is another kind.
        /// </summary>
        public ICadOverlayTextBoxOccurrence GetOverlayTextBoxOccurrenceById(int overlayTextBoxOccurrenceId)
        {
            var ob = this.ChildOccurrenceById(overlayTextBoxOccurrenceId) as ICadOverlayTextBoxOccurrence;
            if (ob != null)
            {
                return ob;
            }
            return null;
        }
        /// <summary>
        /// Unlike the GDT lookup, this uses a direct cast, which throws InvalidCastException when
        /// the occurrence found is another kind.
        /// </summary>
        public ICadSupplementalGeometryOccurrence GetSupplementalGeometryOccurrenceById(int supplementalGeometryOccurrenceId)
        {
            return (ICadSupplementalGeometryOccurrence)this.ChildOccurrenceById(supplementalGeometryOccurrenceId);
        }

        public ICadViewOccurrence GetViewOccurrenceById(int viewOccurrenceId)
        {
            return (ICadViewOccurrence)this.ChildOccurrenceById(viewOccurrenceId);
        }

        /// <summary>
        /// Searches imported views in Id order first, then user-defined views in list order, and
        /// returns the first view in which the annotation is NOT_HIDDEN. Evaluation is lazy, so it
        /// stops at the first match. All evaluated views share one subtree map. Returns null for a
        /// null input or when no view shows the annotation.
        /// </summary>
        public INamedView GetAViewForGdtOccurrence(ICadGdtOccurrence gdtOccurrence)
        {
            if (null != gdtOccurrence)
            {
                Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap = new Dictionary<int, ICadOccurrence[]>();
                INamedView usableView = this.ImportedViews.Select(v => new { v, ev = new EvaluatedNamedView(v, this, occurrenceIdToSubTreeMap) }).Where(a => a.ev.GetVisibility(gdtOccurrence) == EHideFlag.NOT_HIDDEN).Select(a => a.v).FirstOrDefault();
                if (null != usableView)
                {
                    return usableView;
                }
                return this.UserDefinedViews.Select(v => new { v, ev = new EvaluatedNamedView(v, this, occurrenceIdToSubTreeMap) }).Where(a => a.ev.GetVisibility(gdtOccurrence) == EHideFlag.NOT_HIDDEN).Select(a => a.v).FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Returns null when there is no inspection planning or when the id does not resolve to a
        /// GDT occurrence.
        /// </summary>
        public IBalloon GetBalloonSettingsForBalloonGdtOccurrenceId(Int32 gdtOccurrenceId)
        {
            if (InspectionPlanning == null)
            {
                return null;
            }
            ICadGdtOccurrence gdtOccurrence = this.GetGdtOccurrenceById(gdtOccurrenceId);
            if (gdtOccurrence == null)
            {
                return null;
            }
            return InspectionPlanning.GetBalloonSettingsForBalloonGdtOccurrence(gdtOccurrence);
        }

        public void SetHighestAllocatedId(int id)
        {
            this.cadDocIdGenerator.SetHighestAllocatedId(id);
        }

        /// <summary>
        /// Each flag group selects one dynamic object type. For example, Part alone gathers
        /// ComponentType, which also covers assemblies, and AssemblyOccurrence triggers both
        /// OccurrenceType and ComponentOccurrenceType. The type cache is shared across all these
        /// calls, so the reflection for a given Type runs only once per call of this method.
        /// </summary>
        public IDictionary<int, IList<AttributeData>> GetAttributeData(EntityType entityTypes)
        {
            // A map of the DynamicAttribueData's data type to whether Serializable or Nonserializable, alongst with the Type's assembly-qualified FullName.
            // The reflection involved in extracting the data is expensive, and many objects will have the same type.
            Dictionary<Type, KeyValuePair<bool, string>> dataTypeMap = new Dictionary<Type, KeyValuePair<bool, string>>();

            // Capacity: Id counters for all objecttypes plus 1000 generously-sized occurrence objects.
            Dictionary<int, IList<AttributeData>> allAttributes = new Dictionary<int, IList<AttributeData>>(allParts.Count + allAssemblies.Count + allInstances.Count + allComponentOccurrences.Count + 1000);

            if ((entityTypes & EntityType.Workspace) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.WorkspaceType, allAttributes, dataTypeMap);
            }
            if ((entityTypes & (EntityType.Part | EntityType.Assembly)) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.ComponentType, allAttributes, dataTypeMap);
            }
            if ((entityTypes & EntityType.Instance) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.InstanceType, allAttributes, dataTypeMap);
            }
            // Any occurrence flag, including GDT, view, body and overlay occurrences, pulls in the
            // attributes common to all occurrences; the next block adds component-occurrence
            // attributes only for part and assembly occurrences.
            if ((entityTypes & (EntityType.AssemblyOccurrence | EntityType.PartOccurrence | EntityType.GDTOccurrence | EntityType.SupplementalGeometryOccurrence | EntityType.ViewOccurrence | EntityType.BodyOccurrence | EntityType.OverlayTextBoxOccurrence)) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.OccurrenceType, allAttributes, dataTypeMap);
            }
            if ((entityTypes & (EntityType.AssemblyOccurrence | EntityType.PartOccurrence)) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.ComponentOccurrenceType, allAttributes, dataTypeMap);
            }
            if ((entityTypes & EntityType.GDT) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.GdtType, allAttributes, dataTypeMap);
            }
            if ((entityTypes & EntityType.SupplementalGeometry) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.SupplementalGeometryType, allAttributes, dataTypeMap);
            }            
            if ((entityTypes & EntityType.View) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.ViewType, allAttributes, dataTypeMap);
            }
            if ((entityTypes & EntityType.Document) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.DocumentType, allAttributes, dataTypeMap);
            }
            if ((entityTypes & EntityType.DocumentPage) != 0)
            {
                GetAttributeData(StandardDynamicObjectTypes.DocumentPageType, allAttributes, dataTypeMap);
            }
            
            return allAttributes;
        }

        private readonly EvaluatedAnimationSequenceGenerator evaluatedAnimationSequenceGenerator;

        private Dictionary<ICoreFingerprint, IEnumerable<OfflineAttributeValue>> temporaryOccurrenceAttributeBuffer;

        /// <summary>
        /// Single-slot handoff: a second shelve before an unshelve overwrites the earlier data.
        /// </summary>
        public void ShelveTemporaryData(object data)
        {
            this.temporaryData = data;
        }

        /// <summary>
        /// Clears the slot as it returns the data, so a second call without a new shelve returns
        /// null.
        /// </summary>
        public object UnshelveTemporaryData()
        {
            object result = this.temporaryData;
            this.temporaryData = null;
            return result;
        }

        private ListMap<Color4f, ICoreFingerprint> temporaryOverrideColorMap;
        private object temporaryData;

        /// <summary>
        /// First creates an empty list for every object of the type, so each such object appears in
        /// the result even with no values. It then works attribute by attribute, appending each
        /// object's value in turn, so every list ends up in the type's attribute order.
        /// </summary>
        private void GetAttributeData(IDynamicObjectType objectType, IDictionary<int, IList<AttributeData>> allAttributes, Dictionary<Type, KeyValuePair<bool, string>> dataTypeMap)
        {
            var objects = this.GetDynamicObjectCollectionByObjectType(objectType.Id, false, false).Cast<ICadEntity>().ToArray();
            // Capacity is capped at 100; for example, a type with 250 attributes pre-sizes each
            // list to 100, and one with 12 pre-sizes to 12.
            var numAttributesToPrealloc = objectType.AttributeCount < 100 ? objectType.AttributeCount : 100; // no point in second guessing this below 100 because the default preallocated capacity of a List is 4
            for (int o = 0; o < objects.Length; o++)
            {
                // Initialize and allocate a list for this object
                allAttributes[objects[o].Id] = new List<AttributeData>(numAttributesToPrealloc);
            }

            foreach (var attribute in objectType.Attributes)
            {
                var attributeId = attribute.Id;
                var attributeType = attribute.DataType;
                var dataIsString = attributeType == typeof(string);
                var attributeDisplayName = attribute.DisplayName;
                var isSystemAttribute = attribute.IsSystemAttribute;
                
                // Caches, per data type, whether the type carries SerializableAttribute and its
                // optimized type string, so the reflection is not repeated for every attribute of
                // that type.
                if (!dataTypeMap.ContainsKey(attributeType))
                {
                    dataTypeMap.Add(attributeType, new KeyValuePair<bool, string>(attributeType.GetCustomAttributes(typeof(SerializableAttribute), false).Length > 0, AttributeXmlHelpers.GetOptimizedTypeString(attributeType)));
                }
                bool attributeDataIsSerializable = dataTypeMap[attributeType].Key;
                string optimizedAttributeTypeString = dataTypeMap[attributeType].Value;
                
                for (int o = 0; o < objects.Length; o++)
                {
                    var obj = objects[o];
                    // Deleted attributes and null values add no entry, so an object's list can be
                    // shorter than the type's attribute count.
                    if (!obj.IsAttributeDeleted(attributeId))
                    {
                        object rawAttributeValue = obj.GetAttributeValue(attributeId);
                        if (rawAttributeValue != null)
                        {
                            // String values are used as they are; any other value is turned into
                            // text through the entity's own formatting.
                            var attributeValueText = dataIsString ? (string)rawAttributeValue : obj.GetAttributeValueAsText(attributeId);
                            
                            // Allocate the extra 30 bytes generously for just about every AttributeData created, the extra memory overhead is small compared to ~60 bytes of memory used for string instance/sync info.
                            // Passing null for rawAttributeValue instead of the string (the second time in the constructor call) offers some more optimization so we don't stored redundant string memory.
                            allAttributes[obj.Id].Add(new AttributeData(attributeDisplayName, optimizedAttributeTypeString, isSystemAttribute,
                                attributeDataIsSerializable && rawAttributeValue != (object)attributeValueText ? rawAttributeValue : null, attributeValueText));                                
                        }
                    }
                }
            }
      	}
        
        /// <summary>
        /// Returns the first view in Views order that is marked default, so a user-defined default
        /// wins over an imported one; returns null if there is none.
        /// </summary>
        public INamedView GetDefaultView()
        {
            return this.Views.FirstOrDefault(v => v.IsDefault);
        }

        /// <summary>
        /// All entities in the cad document.
        /// Suggested use: querying all entities for a specific type or subset of interest e.g., dataPropertyProvider.AllEntities.OfType&lt;ICadInstance&gt;() if you are only interested in instances.
        /// </summary>
        public IEnumerable<ICadEntity> AllEntities
        {
            get
            {
                // Occurrences are appended only once a root occurrence exists, and the root itself
                // is left out.
                return this.rootOccurrence == null ? this.AllEntitiesExceptOccurrences : this.AllEntitiesExceptOccurrences.Concat(this.AllOccurrencesExceptRoot);
            }
        }

        /// <summary>
        /// All entities in the cad document.
        /// Suggested use: querying all entities for a specific type or subset of interest e.g., dataPropertyProvider.AllEntities.Except(dataProvider.AllOccurrencesExceptRoot).OfType&lt;ICadInstance&gt;() if you are only interested in instances.
        /// </summary>
        public IEnumerable<ICadEntity> AllEntitiesExceptOccurrences
        {
            // Lazily concatenates components, instances, GDT annotations, supplemental geometry
            // and imported views in that order, so each enumeration reflects the current
            // collections.
            get
            {
                return this.Components.Select(c => (ICadEntity)c).Concat(this.Instances.Select(i => (ICadEntity)i)).
                    Concat(this.GdtAnnotations.Select(g => (ICadEntity)g)).Concat(this.SupplementalGeometry.Select(s => (ICadEntity)s)).
                    Concat(this.ImportedViews.Select(v => (ICadEntity)v));
            }
        }

        /// <summary>
        /// The components (parts and assemblies) in the docuement.
        /// </summary>
        public IEnumerable<ICadDagComponent> Components
        {
            get
            {
                // Parts come before assemblies.
                return this.Parts.Select(p => (ICadDagComponent)p).Concat(this.Assemblies.Select(a => (ICadDagComponent)a));
            }
        }

        public IEnumerable<ICadDagComponent> ComponentsNotDeleted
        {
            get
            {
                // Filtered lazily with IsDagEntityDeleted, so the result follows later deletions.
                return Components.Where(c => !this.IsDagEntityDeleted(c));
            }
        }

        public int ComponentsNotDeletedCount
        {
            get
            {
                // Enumerates every component and checks deletion on each read.
                return this.ComponentsNotDeleted.Count();
            }
        }

        #region AddEntity/RemoveEntity with (GDT, Supplemental, View, Body, etc) helpers

        /// <summary>
        /// The annotation is indexed by Id first. Its visual representation is replaced only when
        /// PopulatePrimitiveData returns non-null; otherwise the existing representation is kept.
        /// </summary>
        public void AddGdt(ICadGdtAnnotation gdt)
        {
            this.gdtIdToGdtIndex[gdt.Id] = gdt;
            var pd = this.PopulatePrimitiveData(gdt.VisualRepresentation);
            if (pd != null)
            {
                gdt.VisualRepresentation = pd;
            }
        }

        public void RemoveGdt(ICadGdtAnnotation gdt)
        {
            this.gdtIdToGdtIndex.Remove(gdt.Id);
        }

        /// <summary>
        /// Unlike GDT, supplemental geometry and bodies, overlay text boxes are only indexed, and
        /// their representation is not passed through PopulatePrimitiveData.
        /// </summary>
        public void AddOverlayTextBox(ICadOverlayTextBox overlayTextBox)
        {
            this.overlayTextBoxIdToOverlayTextBoxIndex[overlayTextBox.Id] = overlayTextBox;
        }

        public void RemoveOverlayTextBox(ICadOverlayTextBox overlayTextBox)
        {
            this.overlayTextBoxIdToOverlayTextBoxIndex.Remove(overlayTextBox.Id);
        }

        /// <summary>
        /// Follows the same order as AddGdt: it indexes by Id, then swaps in populated primitive
        /// data only when some is returned.
        /// </summary>
        public void AddSupplementalGeometry(ICadSupplementalGeometry sup)
        {
            this.supIdToSupIndex[sup.Id] = sup;
            var pd = this.PopulatePrimitiveData(sup.VisualRepresentation);
            if (pd != null)
            {
                sup.VisualRepresentation = pd;
            }
        }

        /// <summary>
        /// Overwrites any view already indexed under the same Id.
        /// </summary>
        private void AddView(INamedView view)
        {
            this.viewIdToViewIndex[view.Id] = view;
        }

        private void RemoveView(int viewId)
        {
            this.viewIdToViewIndex.Remove(viewId);
        }

        public void RemoveSupplementalGeometry(ICadSupplementalGeometry sup)
        {
            this.supIdToSupIndex.Remove(sup.Id);
        }

        /// <summary>
        /// Follows the same pattern as AddGdt: it indexes by Id, then replaces the visual
        /// representation only with non-null populated data.
        /// </summary>
        public void AddBody(ICadBody bod)
        {
            this.bodIdToBodIndex[bod.Id] = bod;
            var pd = this.PopulatePrimitiveData(bod.VisualRepresentation);
            if (pd != null)
            {
                bod.VisualRepresentation = pd;
            }
        }

        /// <summary>
        /// The old queries are cleared and the new ones copied before the brokered event is sent
        /// with a null payload, so listeners see the full new set.
        /// </summary>
        public void ReplaceQueryInfo(IEnumerable<QueryInfo> queryInfoReplacement)
        {
            queries.Clear();

            foreach (var query in queryInfoReplacement)
            {
                queries.Add(query);
            }

            this.SendBrokeredEvent(BrokeredEventType.DocQueryInfoChanged, null);
        }

        /// <summary>
        /// The transformation to STEP will strip out all the attributes from the occurrences in the SPC subtree.  To work around the attribute stripping
        /// we buffer the attributes from the original CAD Document's SPC tree and then compare the occurrences in the new tree with the old tree to retrieve and set
        /// the attribute values.  This ensures that all attribute values set by the user are preserved.
        /// </summary>
        public void PreserveOccurrenceAttributesIfNeeded()
        {
            if (this.originalCadDocument == null)
            {
                return;
            }

            // ToDictionary throws if two original component occurrences share a breadcrumb path,
            // so paths in the original document must be unique.
            Dictionary<CadDocBreadCrumbPath, CadDocComponentOccurrence> occurrenceBreadCrumbPathToOriginalOccurrenceMap = this.originalCadDocument.GetProduct().Occurrences.OfType<CadDocComponentOccurrence>().ToDictionary(o => o.BreadCrumbPath, o => o);
            
            // Occurrences are matched purely by breadcrumb path; an occurrence with no counterpart
            // in the original document keeps whatever attributes it already has.
            foreach (var occurrenceInNewList in this.Occurrences.OfType<CadDocComponentOccurrence>())
            {
                CadDocComponentOccurrence occurrenceInOldList;
                occurrenceBreadCrumbPathToOriginalOccurrenceMap.TryGetValue(occurrenceInNewList.BreadCrumbPath, out occurrenceInOldList);
                if (occurrenceInOldList != null)
                {
                    occurrenceInNewList.CopyImportedAttributesFromComponentOccurrence(occurrenceInOldList);
                }
            }
        }
                
        /// <summary>
        /// Removing an id that is not indexed is a no-op.
        /// </summary>
        public void RemoveBody(ICadBody bod)
        {
            this.bodIdToBodIndex.Remove(bod.Id);
        }
        #endregion        
    }
}
