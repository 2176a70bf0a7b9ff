/*
 * Holds the core state of a CAD document: fingerprinted collections of assemblies, instances,
 * parts and occurrences, id-keyed lookup tables, views, animations, queries and import/export
 * reports. The constructor gives each document a process-wide number, creates the Workspace entity
 * from a freshly allocated id, and builds an imported-attribute connector that reads values back
 * through GetOfflineValue. The view members combine user-defined views kept in a list with
 * imported views gathered from Components. Some of these members drop imported views that are
 * deleted or have no live child occurrence, and others do not. Reports are stored by action id, so
 * a second report with the same id replaces the first. Dispose releases inspection-planning
 * bitmaps and then calls Clear.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Implementation.Caching.SemiDynamicCachingModel;
using Selmevex.Core.Component.Cad.Implementation.CommandSets;
using Selmevex.Core.Component.Cad.Implementation.Scripting.Macros;
using Selmevex.Core.Component.Cad.Interfaces;
using Selmevex.Core.Component.Cad.Interfaces.CommandSets;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.SemiDynamicReportingModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Implementation.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Implementation.Utility.Math;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.SemiDynamicReportingModel;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Interfaces.Utility.Flip;
using Selmevex.Core.Framework.Interfaces.Utility.Math;
using Primitives.Types;
using QueryInfo = Selmevex.Core.Framework.Interfaces.Documents.QueryInfo;
using IResourceManager = Selmevex.Core.Component.Cad.Interfaces.Documents.IResourceManager;
using Selmevex.Core.Framework.Implementation.Caching;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    [XmlRoot("CgxFileFormat")]
    public partial class CadDocument : MarshalByRefObject, ICadDocument, IHideableEntityProvider, IFastEntityProvider, IXmlSerializable
    {
        private readonly Dictionary<CacheKey, OfflineValue> offlineValues
            = new Dictionary<CacheKey, OfflineValue>();

        private readonly ImportedAttributeDataConnector importedAttributeDataConnector;

        private readonly FingerprintedCollection<ICadAssembly> allAssemblies
            = new FingerprintedCollection<ICadAssembly>();
        private readonly FingerprintedCollection<ICadInstance> allInstances
            = new FingerprintedCollection<ICadInstance>();
        private readonly FingerprintedCollection<ICadPart> allParts
            = new FingerprintedCollection<ICadPart>();

        private readonly List<INamedView> allUserDefinedViews = new List<INamedView>();

        private readonly
            Dictionary<AnimationSequenceId, IAnimationSequence> allAnimations =
                new Dictionary<AnimationSequenceId, IAnimationSequence>();

        private readonly List<IAnimationSequence> orderedAnimations = new List<IAnimationSequence>();

        /// <summary>
        /// Pre-sized to 20000 entries, like the other large id tables here, so that big models fill
        /// them with less rehashing.
        /// </summary>
        private readonly
            Dictionary<int, ICadGdtAnnotation> gdtIdToGdtIndex = new Dictionary<int, ICadGdtAnnotation>(20000);

        private readonly
            Dictionary<int, ICadSupplementalGeometry> supIdToSupIndex =
                new Dictionary<int, ICadSupplementalGeometry>(20000);

        private readonly Dictionary<int, ICadBody> bodIdToBodIndex = new Dictionary<int, ICadBody>(20000);

        private readonly FingerprintedCollection<ICadComponentOccurrence> allComponentOccurrences
            = new FingerprintedCollection<ICadComponentOccurrence>();
        private readonly ListMap<int, ICadComponentOccurrence> entityToOccurrencesMap
            = new ListMap<int, ICadComponentOccurrence>(20000);

        private readonly Dictionary<int, int> childOccurrenceIdToParentMap = new Dictionary<int, int>();
        private readonly ListMap<int, ICadChildOccurrence> childEntityIdToChildOccurrenceMap
            = new ListMap<int, ICadChildOccurrence>(20000);
        
        private readonly FingerprintedCollection<ICadDocDocument> documents = new FingerprintedCollection<ICadDocDocument>();

        private ICadOccurrence[] allOccurrencesExceptRoot;

        /// <summary>
        /// System.Version throws on text it cannot parse, so a malformed application version string
        /// makes every document construction fail here.
        /// </summary>
        private Version version = new Version(ApplicationInfo.AppVersionText);

        private readonly Dictionary<ICoreFingerprint, IEnumerable<OfflineAttributeValue>> occurrenceOriginalAttributeBuffer =
            new Dictionary<ICoreFingerprint, IEnumerable<OfflineAttributeValue>>(10000);

        private readonly CadDocIdGenerator cadDocIdGenerator = new CadDocIdGenerator();

        private readonly Dictionary<int, ImportExportReport> importExportReportsIndexedByActionId =
            new Dictionary<int, ImportExportReport>();

        /// <summary>
        /// Starts with an invalid attribute id, a null second argument and an empty per-step
        /// dictionary, so a document that never ran process planning still has an object here.
        /// </summary>
        private ProcessPlanningInfo processPlanning =
            new ProcessPlanningInfo(
                DynamicAttributeId.InvalidId, null, new Dictionary<string, ProcessStepEvaluatedAdditionalSceneInfo>());

        private readonly Dictionary<int, Framework.Interfaces.Formats.FormatId> actionIdToFormatIdMap =
             new Dictionary<int, Framework.Interfaces.Formats.FormatId>();

        private readonly List<QueryInfo> queries = new List<QueryInfo>();
        private readonly Dictionary<int, string> queryRefreshWarnings = new Dictionary<int, string>();

        private readonly Dictionary<int, float> textHeightInMetersDictionary = new Dictionary<int, float>();

        private IResourceManager resourceManager = new ResourceManager();

        public event EventHandler<DocUpdateArgs> DocumentModified;
        public event EventHandler<EntityIdEventArgs> OccurrenceAdded;
        public event EventHandler<RemoveOccurrenceEventArgs> OccurrenceRemoved;
        public event EventHandler<EventArgs> RootOccurrenceCreated;
        public event EventHandler<EntityIdEventArgs> DagEntityAdded;
        public event EventHandler<EntityIdEventArgs> DagEntityRemoved;

        /// <summary>
        /// Shared by every CadDocument in the process and only ever incremented, so numbers are
        /// never reused within a run.
        /// </summary>
        private static int documentIdCounter;
        private int docId;
        private CadDocAssembly rootDagAssembly = null;
        private CadDocAssemblyOccurrence rootOccurrence = null;
        private Dictionary<ICadDagBase, int> partNameIndexMap;
        private Dictionary<ICadDagBase, int> instanceNameIndexMap;
        private Dictionary<ICadDagBase, int> assemblyNameIndexMap;

        private readonly EvaluatedAnimationSequenceGenerator evaluatedAnimationSequenceGenerator;

        /// <summary>
        /// These temporary buffers start null and exist only when something fills them.
        /// </summary>
        private Dictionary<ICoreFingerprint, IEnumerable<OfflineAttributeValue>> temporaryOccurrenceAttributeBuffer = null;
        private Framework.Implementation.Utility.ListMap<Color4f, ICoreFingerprint> temporaryOverrideColorMap = null;
        private object temporaryData;

        private const string RootAssemblyPublishedName = "root";
        private const string DefaultViewNameBase = "View";

        private ICadDocument originalCadDocument = null;
        private InspectionPlanningInfo inspectionPlanning = null;

        public CadDocument()
        {
            // The interlocked increment gives documents built on different threads distinct
            // numbers; the first document gets 1.
            docId = System.Threading.Interlocked.Increment(ref documentIdCounter);
            // Workspace is created before the animation generator and the connector, and these
            // both receive this while the constructor is still running.
            this.Workspace = new Workspace(this, AllocateNewId());
            evaluatedAnimationSequenceGenerator = new EvaluatedAnimationSequenceGenerator(this);
            // The explicit cast gives the null script-document factory a delegate type; the second
            // factory returns this document.
            importedAttributeDataConnector = new ImportedAttributeDataConnector(
                new AttributeDataConnectorModel(
                    (Func<Framework.Interfaces.Documents.IScriptDocument>)null,
                    () => this,
                    GetOfflineValue));
        }

        public ICadEntity Workspace { get; private set; }

        /// <summary>
        /// True once the product holds at least one occurrence besides the root.
        /// </summary>
        public bool Has3DData { get { return this.GetProduct().AllOccurrencesExceptRoot.Length > 0; } }
        public bool HasNon3DData { get { return this.DocumentCount > 0 || this.Workspace.ImportedAttributeCount > 0; } }

        /// <summary>
        /// Compares ids, so a document that is its own original reports false.
        /// </summary>
        public bool HasBeenCopied { get { return this.OriginalCadDocument.Id != this.Id; } }

        /// <summary>
        /// Each inspection record's original bitmap is released before the planning reference is
        /// dropped; Clear then empties the rest of the document.
        /// </summary>
        public void Dispose()
        {
            if (inspectionPlanning != null)
            {
                foreach (EvaluatedInspectionPlanningRecord record in inspectionPlanning.InspectionPlan)
                {
                    record.KillOriginalBitmap();
                }
                inspectionPlanning = null;
            }
            Clear();
        }

        public void AddImportExportReport(ImportExportReport report)
        {
            // The indexer assignment replaces an existing report with the same ActionId instead of
            // throwing as Dictionary.Add would.
            importExportReportsIndexedByActionId[report.ActionId] = report;
        }

        public bool RemoveImportExportReport(ImportExportReport report)
        {
            // Returns false when no report is stored under that action id; the report object
            // itself is not compared.
            return importExportReportsIndexedByActionId.Remove(report.ActionId);
        }

        public ImportExportReport GetImportExportReport(int actionId)
        {
            ImportExportReport result;
            // On a miss TryGetValue leaves result at its default, which is then returned.
            importExportReportsIndexedByActionId.TryGetValue(actionId, out result);
            return result;
        }

        public IEnumerable<ImportExportReport> ImportExportReports
        {
            // Sorted by Description again on every enumeration, since the query is lazy.
            get { return importExportReportsIndexedByActionId.Values.OrderBy(r => r.Description); }
        }
        
        public IList<INamedView> Views
        {
            get
            {
                // A new list is built on each call, so the read-only result is a snapshot and
                // callers cannot change allUserDefinedViews through it.
                List<INamedView> views = new List<INamedView>(allUserDefinedViews);
                // Imported views are kept only if they are not deleted and at least one child
                // occurrence for their id is not deleted. For example, a view with two deleted
                // child occurrences and no live ones is omitted.
                views.AddRange(ImportedViews.Where(
                    v => !v.IsDeleted && GetChildOccurrencesForEntity(v.Id).Any(o => !o.IsDeleted)));
                return views.AsReadOnly();
            }
        }

        public IEnumerable<INamedView> UserDefinedViews { get { return allUserDefinedViews.AsReadOnly(); } }
        public IEnumerable<INamedView> ImportedViews
        {
            get
            {
                // Flattens the views of every component, ordered by Id; deleted and orphaned views
                // are included, unlike in Views.
                return from c in Components
                       from v in c.Views
                       orderby v.Id
                       select v;
            } 
        }

        public IEnumerable<INamedView> ImportedTopLevelViews
        {
            get
            {
                // Without a root component for export, only user-defined views can be top-level.
                if (RootComponentForExport == null)
                    return Enumerable.Empty<INamedView>();

                return from v in RootComponentForExport.Views
                       where !v.IsDeleted && GetChildOccurrencesForEntity(v.Id).Any(o => !o.IsDeleted)
                       orderby v.Id
                       select v;
            }
        }

        public IEnumerable<INamedView> TopLevelViews
        {
            get
            {
                return ImportedTopLevelViews.Concat(UserDefinedViews);
            }
        }

        public bool IsTopLevelView(INamedView view)
        {
            // Matches by ViewId rather than by reference, and it does not apply the deletion
            // filter. Because && binds tighter than ||, the user-defined list is still searched
            // when there is no root component.
            return RootComponentForExport != null && RootComponentForExport.Views.Any(v => v.ViewId == view.ViewId)
                || allUserDefinedViews.Any(v => v.ViewId == view.ViewId);
        }
        
        public int TopLevelViewCount
        {
            get
            {
                // Enumerates and filters both sequences on every read.
                return ImportedTopLevelViews.Concat(UserDefinedViews).Count();
            }
        }

        public IEvaluatedNamedView GenerateEvaluatedNamedView(INamedView view,
            Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            return new EvaluatedNamedView(view, this, occurrenceIdToSubTreeMap);
        }

        public ICadGdtOccurrence GetGdtOccurrenceById(int gdtOccurrenceId)
        {
            // The cast throws InvalidCastException if the id belongs to a different kind of child
            // occurrence; a null result passes through as null. The two getters below follow the
            // same rule.
            return (ICadGdtOccurrence)ChildOccurrenceById(gdtOccurrenceId);
        }

        public ICadSupplementalGeometryOccurrence GetSupplementalGeometryOccurrenceById(int supplementalGeometryOccurrenceId)
        {
            return (ICadSupplementalGeometryOccurrence)ChildOccurrenceById(supplementalGeometryOccurrenceId);
        }

        public ICadViewOccurrence GetViewOccurrenceById(int viewOccurrenceId)
        {
            return (ICadViewOccurrence)ChildOccurrenceById(viewOccurrenceId);
        }

        public INamedView GetAViewForGdtOccurrence(ICadGdtOccurrence gdtOccurrence)
        {
            if (gdtOccurrence == null) return null;
            // A single map is passed to every evaluated view created in this search.
            Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap = new Dictionary<int, ICadOccurrence[]>();
            // Imported views are tried first and user-defined views only if none match.
            // FirstOrDefault stops at the first view where the occurrence is not hidden, so later
            // views are never evaluated.
            INamedView result = ImportedViews.Select(v => new { v, ev = new EvaluatedNamedView(v, this, occurrenceIdToSubTreeMap) }).Where(a => a.ev.GetVisibility(gdtOccurrence) == EHideFlag.HideFlag_None).Select(a => a.v).FirstOrDefault();
            if (result != null) return result;
            result = UserDefinedViews.Select(v => new { v, ev = new EvaluatedNamedView(v, this, occurrenceIdToSubTreeMap) }).Where(a => a.ev.GetVisibility(gdtOccurrence) == EHideFlag.HideFlag_None).Select(a => a.v).FirstOrDefault();
            return result;
        }

        public IBalloon GetBalloonSettingsForBalloonGdtOccurrenceId(int gdtOccurrenceId)
        {
            // Returns null when there is no inspection planning or the id resolves to no GD&T
            // occurrence.
            if (InspectionPlanning == null) return null;
            ICadGdtOccurrence gdtOccurrence = GetGdtOccurrenceById(gdtOccurrenceId);
            if (gdtOccurrence == null) return null;
            return InspectionPlanning.GetBalloonSettingsForBalloonGdtOccurrence(gdtOccurrence);
        }

        public void SetHighestAllocatedId(int id)
        {
            // Passes the id to the generator, which should come before any new ids are allocated.
            cadDocIdGenerator.SetHighestAllocatedId(id);
        }
    }
}
