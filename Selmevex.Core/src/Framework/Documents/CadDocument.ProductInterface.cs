/*
 * Manages the document's design tree. It holds flat collections of parts, assemblies and
 * instances, an occurrence tree built from them, and lookups that turn IDs and fingerprints back
 * into entities. The add and remove methods here update the collections and ID indices, clear the
 * fast name index and raise an added or removed event, but leave occurrences alone.
 * RebuildOccurrenceTree brings occurrences in line by marking them all stale, walking the DAG from
 * the root assembly to reuse or create occurrences, and then dropping whatever stayed stale.
 * Fingerprint lookups try the entity ID, source CAD ID trails, unique fingerprint candidates and
 * finally names and signatures, in that order.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using PDFHandling;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The CAD document, which holds CAD parts and assemblies. 
    /// These parts and assemblies represent a design tree.  
    /// </summary>
    public partial class CadDocument : MarshalByRefObject, ICadDocument, IDocument, IDisposable, ICadProduct, IHideableEntityProvider, IFastEntityProvider, IXmlSerializable
    {
        /// <summary>
        /// Use to remove all instances and components listed in componentIds.  It also rebuilds the occurences in the process.
        /// </summary>
        public void RemoveComponentsAndDanglingInstances(HashSet<int> componentIds)
        {
            // find instances that don't fit W/ REMOVED components
            ICadInstance[] danglingInstances = Instances.Where(i => componentIds.Contains(i.ReferencedEntity.Id) || componentIds.Contains(i.ContainerAssembly.Id)).ToArray();
            // Two kinds of instance are removed: those that point at a removed component, and
            // those whose container assembly is itself in the set. This runs before the
            // components are removed, so each instance is still reachable through its container.
            foreach (var instance in danglingInstances)
            {
                // The instance is detached from its container assembly first and then dropped from
                // the document's instance collection, which also clears the fast name index and
                // raises the removed event for its ID.
                instance.ContainerAssembly.RemoveInstance(instance);
                RemoveInstance(instance);
            }

            // remove all components with the IDs passed
            foreach (var componentId in componentIds)
            {
                // ComponentById looks up parts before assemblies, so an ID held by the part
                // collection is removed as a part.
                ICadDagComponent component = ComponentById(componentId);
                if (component is ICadPart)
                {
                    RemovePart((ICadPart)component);
                }
                else
                {
                    // Every ID that does not resolve to a part takes this branch.
                    RemoveAssembly((ICadAssembly)component);
                }
            }
            // Rebuilding marks every existing occurrence stale and revives only those still
            // reachable from the root assembly, so occurrences of the removed components and
            // instances drop out of the tree.
            RebuildOccurrenceTree(); // done after we delete parts selected
        }

        /// <summary>
        /// Drops the part from the part collection, then unregisters its GD&amp;T annotations,
        /// supplemental geometry, views and bodies from the document's indices one by one, and
        /// raises the removed event last, after those children are already gone. The occurrence
        /// tree is not touched here; it changes on the next rebuild.
        /// </summary>
        public void RemovePart(ICadPart part)
        {
            // The fast name index is cleared before any change; within this code only
            // RebuildOccurrenceTree and RefreshOccurrenceTree build it again.
            ClearFastNameIndex();
            allParts.RemoveById(part.Id);
            foreach (var gdt in part.GdtAnnotations)
            {
                RemoveGdt(gdt);
            }
            foreach (var sup in part.SupplementalGeometry)
            {
                RemoveSupplementalGeometry(sup);
            }
            foreach (var view in part.Views)
            {
                RemoveView(view.Id);
            }
            foreach (var body in part.Bodies)
            {
                RemoveBody(body);
            }
            FireDagEntityRemoved(part.Id);
        }
        
        /// <summary>
        /// The number of parts.
        /// </summary>
        public int PartCount
        {
            get
            {
                return allParts.Count;
            }
        }

        /// <summary>
        /// Exposes the document's own component occurrence collection, root included, so it
        /// reflects later rebuilds.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> Occurrences
        {
            get
            {
                return allComponentOccurrences;
            }
        }

        /// <summary>
        /// Cached array of all component occurrences other than the root, followed by all child
        /// occurrences. It is built on first read and kept until the field is set back to null, as
        /// Clear and ShallowCopy do.
        /// </summary>
        public ICadOccurrence[] AllOccurrencesExceptRoot
        {
            get
            {
                if (allOccurrencesExceptRoot == null)
                {
                    // The root is excluded by reference comparison, and the child occurrences from
                    // the per-entity child map are appended after the component occurrences.
                    allOccurrencesExceptRoot = allComponentOccurrences.Where(o => o != rootOccurrence).Concat<ICadOccurrence>(AllNonComponentOccurrences).ToArray();  
                }
                return allOccurrencesExceptRoot;
            }
        }
        
        /// <summary>
        /// Flattens the child occurrence lists held per child entity ID into one sequence.
        /// </summary>
        public IEnumerable<ICadChildOccurrence> AllNonComponentOccurrences
        {
            get
            {
                return childEntityIdToChildOccurrenceMap.GetAllValues();        
            }
        }

        /// <summary>
        /// Filtered lazily, so each enumeration re-checks IsDeleted against the collection as it is
        /// at that moment.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> OccurrencesNotDeleted
        {
            get
            {
                return Occurrences.Where<ICadComponentOccurrence>(o => !o.IsDeleted);
            }
        }

        public IEnumerable<ICadAssembly> Assemblies
        {
            get
            {
                return allAssemblies;
            }
        }

        public IEnumerable<ICadInstance> Instances
        {
            get
            {
                return allInstances;
            }
        }

        public IEnumerable<ICadInstance> InstancesNotDeleted
        {
            // Deletion is decided by IsDagEntityDeleted for each instance, and the filter runs
            // again on every enumeration.
            get { return Instances.Where(i => !IsDagEntityDeleted(i)); }
        }

        /// <summary>
        /// Raises DocumentModified with this document as sender and a single-entry ID list holding
        /// this document's ID, tagged DocModified.
        /// </summary>
        public void NotifyObservers()
        {
            var docIdList = new List<int> { this.Id };
            DocModifyNotification(this, new DocUpdateArgs(docIdList, DocUpdateType.DocModified));
        }

        /// <summary>
        /// Forwards any sender and arguments to DocumentModified subscribers; nothing happens when
        /// none are attached.
        /// </summary>
        public void DocModifyNotification(object sender, DocUpdateArgs args)
        {
            if (DocumentModified != null)
            {
                DocumentModified(sender, args);
            }
        }

        /// <summary>
        /// Find a matching component occurrence to the specified one from this document.  This is
        /// useful for finding an occurrence in client land, where you have an occurrence and
        /// you need a pointer to the same occurrence in the DLL.
        /// Note: this will fail if there have been IdBasedPath fixups, as it requires matching
        /// occurrence IDs!
        /// </summary>
        public ICadComponentOccurrence FindMatchingOccurrence(ICadComponentOccurrence otherOccurrence)
        {
            // First tries an exact match of the other occurrence's breadcrumb path under this
            // root, which succeeds only when both trees use the same IDs along the whole path.
            ICadComponentOccurrence component = RootOccurrence.FindByPath(otherOccurrence.BreadCrumbPath.Path);

            // maybe this is a part that resulted from collapsing this assembly
            if (component == null && otherOccurrence.Parent != null)
            {
                int health = otherOccurrence.BreadCrumbPath.Depth - 2;
                // A depth under 2, such as a path holding only the root, has no instance entry to
                // read, so the fallback is skipped.
                if (health >= 0)
                {
                    int otherBeforeParentId = otherOccurrence.BreadCrumbPath[health];
                    // Looks up the parent by its own path; the cast assumes the parent resolves to
                    // an assembly occurrence.
                    var thisParentOccurrence = (ICadAssemblyOccurrence)RootOccurrence.FindByPath(otherOccurrence.Parent.BreadCrumbPath.Path);
                    if (thisParentOccurrence != null)
                    {
                        // Among the matched parent's child nodes, the one placed by the same
                        // instance ID is taken, whatever component that instance now references.
                        foreach (ICadComponentOccurrence candidate in thisParentOccurrence.Nodes)
                        {
                            if (candidate.Instance.Id == otherBeforeParentId)
                            {
                                component = candidate;
                                break;
                            }
                        }
                    }
                }
            }

            // Null when neither the exact path nor the instance fallback finds a match.
            return component;
        }

        /// <summary>
        /// Get the occurrences of an entity (part or assembly) with the given ID.
        /// Always returns a non-null list.
        /// Returns empty list if no occurrences found.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> GetOccurrencesForEntity(int entityId)
        {
            return GetOccurrencesforEntityPrivate(entityId);
        }

        public INamedView GetFirstViewContainingOccurrence(ICadOccurrence occurrence)
        {
            // Views are searched in collection order, and the first whose hide/show collection
            // holds the occurrence's fingerprint wins; null when none does.
            return Views.FirstOrDefault(v => v.IsEntityInHideShowCollection(occurrence.Fingerprint));
        }

        /// <summary>
        /// Get the child occurrences of an entity (GD&T or Supplemental Geometry) with the given ID.
        /// Always returns a non-null list.
        /// Returns empty list if no occurrences found.
        /// </summary>
        public IEnumerable<ICadChildOccurrence> GetChildOccurrencesForEntity(int entityId)
        {
            // A missing map entry becomes a new empty list, and the result is wrapped read-only so
            // callers cannot change the list stored in the map.
            List<ICadChildOccurrence> childOccurrences = childEntityIdToChildOccurrenceMap.GetList(entityId) ?? new List<ICadChildOccurrence>(0);
            return (childOccurrences).AsReadOnly();
        }

        private IList<ICadComponentOccurrence> GetOccurrencesforEntityPrivate(int entityId)
        {
            // The public count and first-occurrence lookups below rely on this never returning
            // null.
            var occurrences = entityToOccurrencesMap.GetList(entityId) ?? new List<ICadComponentOccurrence>(0);
            return (occurrences).AsReadOnly();
        }

        /// <summary>
        /// Get the number of occurrences of an entity (part or assembly) with the given ID.
        /// Always returns a non-negative count.
        /// </summary>
        public int GetOccurrenceCountForEntity(int entityId)
        {
            return GetOccurrencesforEntityPrivate(entityId).Count;
        }

        /// <summary>
        /// Get the first occurrence of an entity (part or assembly) with the given ID.
        /// Returns null if no occurrences found.
        /// </summary>
        public ICadComponentOccurrence GetFirstOccurrenceOfEntity(int entityId)
        {
            IList<ICadComponentOccurrence> occurrences = GetOccurrencesforEntityPrivate(entityId);
            // The first entry is simply whatever the map's list holds first; no other ordering is
            // applied.
            return occurrences.Count > 0 ? occurrences[0] : null;
        }

        /// <summary>
        /// Just return the current highest ID as it is without locking or incrementing it.
        /// </summary>
        public int HighestAllocatedId
        {
            get
            {
                return cadDocIdGenerator.HighestKnownIdSnapshot;
            }
        }

        /// <summary>
        /// Empties every collection, index and map the document holds, and drops the root assembly
        /// and the root occurrence. A DocModifiedStart and DocModifiedEnd pair is sent with nothing
        /// between them, so brokered listeners receive one start/end pair for the whole clear.
        /// </summary>
        public void Clear()
        {
            rootDagAssembly = null;
            rootOccurrence = null;
            allAssemblies.Clear();
            allInstances.Clear();
            
            // Parts are disposed while the collection still holds them; clearing first would leave
            // nothing to dispose.
            foreach(var part in allParts)
            {
                part.Dispose();
            }
            
            allParts.Clear();
            allComponentOccurrences.Clear();
            entityToOccurrencesMap.Clear();
            // Resetting the cache makes AllOccurrencesExceptRoot rebuild on its next read.
            allOccurrencesExceptRoot = null;
            gdtIdToGdtIndex.Clear();
            supIdToSupIndex.Clear();
            overlayTextBoxIdToOverlayTextBoxIndex.Clear();
            viewIdToViewIndex.Clear();
            bodIdToBodIndex.Clear();
            childOccurrenceIdToParentMap.Clear();
            childEntityIdToChildOccurrenceMap.Clear();
            allUserDefinedViews.Clear();
            offlineValues.Clear();
            allAnimations.Clear();
            orderedAnimations.Clear();
            // ShallowCopy gives a copy these same documents and files collection objects, so
            // clearing them here also empties them in any such copy.
            documents.Clear();
            files.Clear();
            SendBrokeredEvent(BrokeredEventType.DocModifiedStart, null);
            SendBrokeredEvent(BrokeredEventType.DocModifiedEnd, null);
        }

        
        /// <summary>
        /// Builds a new document with a fresh ID that shares this document's workspace and query
        /// objects. It copies each assembly, instance and part through its own ShallowCopy, then
        /// rewires the copies so they refer to each other instead of to the originals. Process
        /// planning, temporary data, inspection planning, documents and files are shared by
        /// reference. The occurrence tree is built only when the flag is set.
        /// </summary>
        public ICadDocument ShallowCopy(bool copyUserDefinedViewsAndAnimationsAndProcessPlanAndOverrideColors)
        {
            // Resets this document's cached AllOccurrencesExceptRoot array, so it is rebuilt on
            // its next read.
            allOccurrencesExceptRoot = null;

            Dictionary<ICadEntity, ICadEntity> originalToCopyDagEntityMap = new Dictionary<ICadEntity, ICadEntity>();
            CadDocument copyOfThisDoc = new CadDocument
            {
                Id = ++documentIdCounter,
                Workspace = Workspace
            };
            // The copy's ID generator starts at three times this document's highest known ID; for
            // example, 100 becomes 300.
            copyOfThisDoc.SetHighestAllocatedId(cadDocIdGenerator.HighestKnownIdSnapshot*3);
            copyOfThisDoc.originalCadDocument = this.OriginalCadDocument; // copies the reference to the original cad document so it can be maintained for standalone docs

            // Query objects are added to the copy's list as they are, so both documents hold the
            // same query objects.
            foreach (var query in this.queries)
            {
                copyOfThisDoc.queries.Add(query);
            }

            foreach (ICadAssembly assemblyOrg in Assemblies)
            {
                // Each copy is recorded against its original, and the fix-up loops below use this
                // map to swap original references for copies.
                ICadAssembly assemblyCopy = assemblyOrg.ShallowCopy(copyOfThisDoc);
                originalToCopyDagEntityMap.Add(assemblyOrg, assemblyCopy);
                copyOfThisDoc.AddAssembly(assemblyCopy);
            }

            foreach (var instanceOrg in Instances)
            {
                var instanceCopy = instanceOrg.ShallowCopy(copyOfThisDoc);
                originalToCopyDagEntityMap.Add(instanceOrg, instanceCopy);
                copyOfThisDoc.AddInstance(instanceCopy);
            }

            foreach (var partOrg in Parts)
            {
                var partCopy = partOrg.ShallowCopy(copyOfThisDoc);
                originalToCopyDagEntityMap.Add(partOrg, partCopy);
                copyOfThisDoc.AddPart(partCopy);
            }

            // now fix up the assemblies to contain the components of the correct reference
            foreach (var assemblyCopy in copyOfThisDoc.Assemblies)
            {
                // The assembly copy still lists the original instances, so its list is
                // snapshotted, cleared and refilled with their copies. The map lookup throws
                // KeyNotFoundException if an assembly lists an instance that is not in this
                // document's instance collection.
                var originalInstances = new List<ICadInstance>();
                originalInstances.AddRange(assemblyCopy.Instances);
                assemblyCopy.ClearInstances();
                foreach (var oldInstance in originalInstances)
                {
                    assemblyCopy.AddInstance((ICadInstance)originalToCopyDagEntityMap[oldInstance]);
                }
            }
            // now fix up the instances to reference the correct component
            foreach (var instanceCopy in copyOfThisDoc.Instances)
            {
                // The same swap is done for each instance's referenced component, which must be an
                // assembly or part of this document for the lookup to succeed.
                ICadDagComponent reference = instanceCopy.ReferencedEntity;
                var dagComponent = (ICadDagComponent)originalToCopyDagEntityMap[reference];
                instanceCopy.ReferencedEntity = dagComponent;
            }
            copyOfThisDoc.processPlanning = this.processPlanning;
            copyOfThisDoc.temporaryData = this.temporaryData;
            copyOfThisDoc.inspectionPlanning = this.inspectionPlanning;
            // The copy holds the same documents and files collection objects as this document, not
            // copies of them.
            copyOfThisDoc.documents = this.documents;
            copyOfThisDoc.files = this.files;
            // The copied root assembly is found through the map, and the cast requires it to be a
            // CadDocAssembly.
            copyOfThisDoc.rootDagAssembly = (CadDocAssembly)originalToCopyDagEntityMap[rootDagAssembly];

            // The copy starts with no root occurrence. With the flag unset, it has no occurrence
            // tree until RebuildOccurrenceTree or RefreshOccurrenceTree is called on it.
            copyOfThisDoc.rootOccurrence = null;
            if (copyUserDefinedViewsAndAnimationsAndProcessPlanAndOverrideColors)
            {
                // User-defined views are iterated from a new list copied from the product's
                // collection and added to the copy as the same view objects.
                foreach (INamedView view in new List<INamedView>(this.GetProduct().UserDefinedViews))
                {
                    copyOfThisDoc.AddUserDefinedView(view);
                }
                GetProduct().CopyAnimationSequencesForCollapse(copyOfThisDoc);
                // The tree is built after views and animations are copied and before process
                // planning and override colors, so those two are applied once the copy's
                // occurrences exist.
                copyOfThisDoc.RebuildOccurrenceTree();
                copyOfThisDoc.ProcessPlanning = ProcessPlanning.CopyAndFixupForCollapse(copyOfThisDoc);
                copyOfThisDoc.ApplyOccurrenceOverrideColorMap(this.GetOccurrenceOverrideColorMap());
            }
            return copyOfThisDoc;
        }

        /// <summary>
        /// Registers an assembly and its GD&amp;T annotations, supplemental geometry and views in
        /// the document's indices. CheckForUniqueId runs before anything is stored, and the added
        /// event is raised last with the assembly ID. No occurrences are created here; they appear
        /// on the next occurrence rebuild.
        /// </summary>
        public void AddAssembly(ICadAssembly assembly)
        {
            ClearFastNameIndex();
            int id = assembly.Id;
            CheckForUniqueId(id);
            allAssemblies.Add(assembly);
            foreach (var gdt in assembly.GdtAnnotations)
            {
                AddGdt(gdt);
            }
            foreach (var sup in assembly.SupplementalGeometry)
            {
                AddSupplementalGeometry(sup);
            }
            foreach (var view in assembly.Views)
            {
                AddView(view);
            }
            FireDagEntityAdded(id);
        }

        /// <summary>
        /// Brings the occurrence tree in line with the DAG in three steps: mark every occurrence
        /// stale, walk from the root assembly reusing matching occurrences (which clears their
        /// stale flag) or creating new ones, then remove those still stale. Reusing occurrences
        /// keeps the same objects, and so their IDs, for entities whose placement did not change.
        /// </summary>
        public void RebuildOccurrenceTree()
        {
            ClearFastNameIndex();
            // With no root assembly the method returns before RebuildFastNameIndex, so the fast
            // name index stays cleared.
            if (rootDagAssembly == null)
            {
                return;
            }

            // Captured before the walk, so RootOccurrenceCreated fires only when no root
            // occurrence existed before this call.
            bool isNewTree = rootOccurrence == null;

            MarkAllOccurrencesAsStale();

            CadDocBreadCrumbPath searchPath = new CadDocBreadCrumbPath();
            // When no component occurrences exist yet, BuildTree is told the tree is new and skips
            // searching for occurrences to reuse. The path starts empty, and BuildTree adds the
            // root assembly ID itself.
            rootOccurrence = BuildTree(rootDagAssembly, searchPath, null, null, allComponentOccurrences.Count == 0) as CadDocAssemblyOccurrence;
            
            // Must follow BuildTree: removing stale occurrences earlier would discard ones the
            // walk is about to revive.
            RemoveStaleOccurrences();
            if (isNewTree && rootOccurrence != null)
            {
                if (RootOccurrenceCreated != null)
                {
                    RootOccurrenceCreated(this, new EntityIdEventArgs(rootOccurrence.Id));
                }
            }

            RebuildFastNameIndex();
        }

        /// <summary>
        /// Lighter than a full rebuild: only the root assembly's direct instances are checked, and
        /// any instance without an occurrence under the root gets a new subtree. Existing
        /// occurrences are neither walked again, revived nor removed.
        /// </summary>
        public void RefreshOccurrenceTree()
        {
            ClearFastNameIndex();
            if (rootDagAssembly == null)
            {
                return;
            }

            if (rootOccurrence == null)
            {
                // Without a root occurrence there is nothing to extend, so a full rebuild is done
                // instead.
                RebuildOccurrenceTree();
                return;
            }

            foreach (var instance in rootDagAssembly.Instances)
            {
                var parentPath = new CadDocBreadCrumbPath();
                parentPath.AddId(rootDagAssembly.Id);

                var instancePath = new CadDocBreadCrumbPath();
                instancePath.AddId(rootDagAssembly.Id);
                instancePath.AddId(instance.Id);
                instancePath.AddId(instance.ReferencedEntity.Id);

                ICadComponentOccurrence component = rootOccurrence.FindByPath(instancePath.Path);
                if (component == null)
                {
                    // isNewTree is false, so BuildTree may still reuse an occurrence found through
                    // the entity map; the result is attached to the root occurrence.
                    component = BuildTree(instance, parentPath, rootOccurrence, rootDagAssembly, false);
                    rootOccurrence.AddChild(component);
                }
            }
            RebuildFastNameIndex();
        }

        /// <summary>
        /// Marks each component occurrence and its direct child nodes stale; BuildTree and
        /// BuildChildOccurrenceTree clear the flag on everything they reach.
        /// </summary>
        private void MarkAllOccurrencesAsStale()
        {
            foreach (var occurrence in allComponentOccurrences)
            {
                occurrence.IsStale = true;
                foreach (var child in occurrence.ChildNodes)
                {
                    child.IsStale = true;
                }
            }
        }

        private void RemoveStaleOccurrences()
        {
            // Iterates over a snapshot, so removals made during the loop do not affect the walk.
            ICadComponentOccurrence[] occurrences = new List<ICadComponentOccurrence>(allComponentOccurrences).ToArray();
            foreach (var occurrence in occurrences)
            {
                // Stale child occurrences are detached from their parent first, and each detached
                // one is then unregistered from the document; this also happens for a parent that
                // is itself stale.
                IEnumerable<ICadChildOccurrence> removedChildren = occurrence.RemoveStaleChildOccurrences();
                foreach(var removedChild in removedChildren)
                {
                    RemoveOccurrence(removedChild);
                }

                if (occurrence.IsStale)
                {
                    RemoveOccurrence(occurrence);
                }
            }
        }

        /// <summary>
        /// Only drops the instance from the document's collection and raises the removed event. The
        /// container assembly's instance list is left as it is, which
        /// RemoveComponentsAndDanglingInstances handles separately.
        /// </summary>
        public void RemoveInstance(ICadInstance instance)
        {
            ClearFastNameIndex();
            allInstances.RemoveById(instance.Id);
            FireDagEntityRemoved(instance.Id);
        }

        /// <summary>
        /// CheckForUniqueId runs before the instance is stored; the instance is not added to any
        /// assembly and gets no occurrence here.
        /// </summary>
        public void AddInstance(ICadInstance instance)
        {
            ClearFastNameIndex();
            int id = instance.Id;
            CheckForUniqueId(id);
            allInstances.Add(instance);
            FireDagEntityAdded(id);
        }

        /// <summary>
        /// Raises DagEntityAdded with the entity ID only when there are subscribers;
        /// FireDagEntityRemoved below does the same for removal.
        /// </summary>
        private void FireDagEntityAdded(int entityId)
        {
            if (DagEntityAdded != null)
            {
                DagEntityAdded(this, new EntityIdEventArgs(entityId));
            }
        }

        private void FireDagEntityRemoved(int entityId)
        {
            if (DagEntityRemoved != null)
            {
                DagEntityRemoved(this, new EntityIdEventArgs(entityId));
            }
        }

        private ICadComponentOccurrence BuildTree(ICadEntity currentEntity, CadDocBreadCrumbPath parentPath, ICadAssemblyOccurrence parentOccurrence, ICadDagBase dagParent, bool isNewTree)
        {
            CadDocBreadCrumbPath searchPath = new CadDocBreadCrumbPath();
            searchPath.AddPath(parentPath);
            searchPath.AddId(currentEntity.Id);

            CadDocInstance instance = currentEntity as CadDocInstance;
            if (instance != null)
            {
                // The same parentOccurrence is passed through, so the instance gets no occurrence
                // of its own and the referenced component's occurrence hangs directly under the
                // assembly occurrence.
                return BuildTree(instance.ReferencedEntity, searchPath, parentOccurrence, instance, isNewTree);
            }

            CadDocPart asPart = currentEntity as CadDocPart;
            if (asPart != null)
            {
                // An existing occurrence is reused only if its path, part and placing instance all
                // match, and reuse clears its stale flag; otherwise a new occurrence is created
                // and registered with the document.
                ICadPartOccurrence partOccurrence = isNewTree ? null : FindOccurrence(asPart, searchPath, dagParent) as ICadPartOccurrence;

                if (partOccurrence == null)
                {
                    partOccurrence = new CadDocPartOccurrence(this, asPart, searchPath, asPart.PublishedName, parentOccurrence, dagParent as CadDocInstance);
                    AddOccurrence(partOccurrence);
                }
                else
                {
                    partOccurrence.IsStale = false;
                }
                // Child occurrences are refreshed for both new and reused occurrences.
                BuildChildOccurrenceTree(asPart, partOccurrence);
                return partOccurrence;
            }

            CadDocAssembly asAssembly = currentEntity as CadDocAssembly;
            if (asAssembly != null)
            {
                ICadAssemblyOccurrence assemblyOccurrence = isNewTree ? null : FindOccurrence(asAssembly, searchPath, dagParent) as ICadAssemblyOccurrence;
                if (assemblyOccurrence == null)
                {
                    assemblyOccurrence = new CadDocAssemblyOccurrence(this, asAssembly, searchPath, asAssembly.PublishedName, parentOccurrence, dagParent as CadDocInstance);
                    AddOccurrence(assemblyOccurrence);
                }
                else
                {
                    assemblyOccurrence.IsStale = false;
                }

                // Children are built depth-first after the assembly occurrence exists, so each
                // child is created with it as parent; a null child is skipped.
                foreach (var child in asAssembly.Instances)
                {
                    ICadComponentOccurrence childOccurrence = BuildTree(child, searchPath, assemblyOccurrence, asAssembly, isNewTree);
                    if (childOccurrence != null)
                    {
                        assemblyOccurrence.AddChild(childOccurrence);
                    }
                }
                BuildChildOccurrenceTree(asAssembly, assemblyOccurrence);
                return assemblyOccurrence;
            }

            // Any entity that is not one of these concrete instance, part or assembly types stops
            // the walk with an exception.
            throw new Exception("BuildTree: unknown thing");
        }

        /// <summary>
        /// Gives the component occurrence one child occurrence for each GD&amp;T annotation,
        /// supplemental geometry, view and overlay text box of its component, plus one for each
        /// body when the component is a part. Each is looked up on the parent first: a hit clears
        /// its stale flag, and a miss creates one, attaches it to the parent and registers it with
        /// the document.
        /// </summary>
        private void BuildChildOccurrenceTree(ICadDagComponent parentDagComponent, ICadComponentOccurrence parentOccurrence)
        {
            foreach (ICadGdtAnnotation gdt in parentDagComponent.GdtAnnotations)
            {
                ICadGdtOccurrence gdtOccurrence = parentOccurrence.GetGdtOccurrenceByGdtId(gdt.Id);
                if (gdtOccurrence == null)
                {
                    gdtOccurrence = new CadDocGdtOccurrence(this, gdt, parentOccurrence);
                    parentOccurrence.AddGdtOccurrence(gdtOccurrence);
                    AddOccurrence(gdtOccurrence);
                }
                else
                {
                    gdtOccurrence.IsStale = false;
                }
            }
            foreach (ICadSupplementalGeometry sup in parentDagComponent.SupplementalGeometry)
            {
                ICadSupplementalGeometryOccurrence supOccurrence = parentOccurrence.GetSupplementalGeometryOccurrenceBySupplementalId(sup.Id);
                if (supOccurrence == null)
                {
                    supOccurrence = new CadDocSupplementalGeometryOccurrence(this, sup, parentOccurrence);
                    parentOccurrence.AddSupplementalGeometryOccurrence(supOccurrence);
                    AddOccurrence(supOccurrence);
                }
                else
                {
                    supOccurrence.IsStale = false;
                }
            }

            var part = parentDagComponent as ICadPart;
            if (part != null)
            {
                foreach (ICadBody body in part.Bodies)
                {
                    ICadBodyOccurrence bodyOccurrence = parentOccurrence.GetBodyOccurrenceByBodyId(body.Id);
                    if (bodyOccurrence == null)
                    {
                        bodyOccurrence = new CadDocBodyOccurrence(this, body, parentOccurrence);
                        parentOccurrence.AddBodyOccurrence(bodyOccurrence);
                        AddOccurrence(bodyOccurrence);
                    }
                    else
                    {
                        bodyOccurrence.IsStale = false;
                    }
                }
            }

            using (var viewItr = parentDagComponent.Views.GetEnumerator())
            {
                while (viewItr.MoveNext())
                {
                    var view = viewItr.Current;
                    // Views are matched by object reference rather than by ID, unlike the other
                    // child kinds.
                    ICadViewOccurrence viewOccurrence = parentOccurrence.ViewNodes.FirstOrDefault(v => v.View == view);
                    if (viewOccurrence == null)
                    {
                        viewOccurrence = CreateViewOccurrence(view, parentOccurrence);
                        parentOccurrence.AddViewOccurrence(viewOccurrence);
                        AddOccurrence(viewOccurrence);
                    }
                    else
                    {
                        viewOccurrence.IsStale = false;
                    }
                }
            }

            foreach (ICadOverlayTextBox overlayTextBox in parentDagComponent.OverlayTextBoxes)
            {
                ICadOverlayTextBoxOccurrence overlayTextBoxOccurrence = parentOccurrence.GetOverlayTextBoxOccurrenceByOverlayTextBoxId(overlayTextBox.Id);
                if (overlayTextBoxOccurrence == null)
                {
                    overlayTextBoxOccurrence = new CadDocOverlayTextBoxOccurrence(this, overlayTextBox, parentOccurrence);
                    parentOccurrence.AddOverlayTextBoxOccurrence(overlayTextBoxOccurrence);
                    AddOccurrence(overlayTextBoxOccurrence);
                }
                else
                {
                    overlayTextBoxOccurrence.IsStale = false;
                }
            }
        }

        /// <summary>
        /// Scans the occurrences already recorded for the component's ID and returns the first one
        /// whose Matches accepts the path, component and instance. parentDagEntity counts as the
        /// instance only when it is one; otherwise null is passed, as for the root assembly.
        /// </summary>
        private ICadComponentOccurrence FindOccurrence(ICadDagComponent occurrenceComponent, CadDocBreadCrumbPath breadCrumbPath, ICadDagBase parentDagEntity)
        {
            ICadInstance instance = parentDagEntity as ICadInstance;
            List<ICadComponentOccurrence> occurrences = entityToOccurrencesMap.GetList(occurrenceComponent.Id);
            if (occurrences != null)
            {
                foreach (ICadComponentOccurrence occurrence in occurrences)
                {
                    if (occurrence.Matches(breadCrumbPath, occurrenceComponent, instance))
                    {
                        return occurrence;
                    }
                }
            }
            return null;
        }

        public ICadDagComponent ComponentById(int componentId)
        {
            // Parts are checked first, and the assembly lookup runs only when no part has the ID.
            return (ICadDagComponent)PartById(componentId) ?? AssemblyById(componentId);
        }

        public ICadEntity EntityById(int id)
        {
            // The workspace ID is checked before any document collection.
            if (id == Workspace.Id)
            {
                return Workspace;
            }

            // Lookups run in this fixed order and the first non-null result wins, so an ID found
            // in an earlier index shadows later ones; the result is null when no index holds the
            // ID.
            return ((ICadEntity)ComponentById(id)) ??
                 ((ICadEntity)InstanceById(id)) ??
                 ((ICadEntity)BodyById(id)) ??
                 ((ICadEntity)OccurrenceById(id)) ??
                 ((ICadEntity)ChildOccurrenceById(id)) ??
                 ((ICadEntity)GdtById(id)) ??
                 ((ICadEntity)SupplementalGeometryById(id)) ??
                 ((ICadEntity)GetDocument(id)) ??
                 ((ICadEntity)GetDocumentPage(id)) ??
                 ViewById(id);
        }
        
        /// <summary>
        /// Each private ById helper here returns null, the default that TryGetValue leaves in its
        /// out value, when the ID is missing.
        /// </summary>
        private ICadGdtAnnotation GdtById(int id)
        {
            ICadGdtAnnotation value;
            gdtIdToGdtIndex.TryGetValue(id, out value);
            return value;
        }

        private ICadOverlayTextBox OverlayTextBoxById(int id)
        {
            ICadOverlayTextBox value;
            overlayTextBoxIdToOverlayTextBoxIndex.TryGetValue(id, out value);
            return value;
        }

        private ICadSupplementalGeometry SupplementalGeometryById(int id)
        {
            ICadSupplementalGeometry value;
            supIdToSupIndex.TryGetValue(id, out value);
            return value;
        }

        private INamedView ViewById(int id)
        {
            INamedView value;
            viewIdToViewIndex.TryGetValue(id, out value);
            return value;
        }
        private ICadBody BodyById(int id)
        {
            ICadBody value;
            bodIdToBodIndex.TryGetValue(id, out value);
            return value;
        }

        private ICadDagComponent FindComponentByFingerprint(ICoreFingerprint fingerprint)
        {
            // Dispatches on the fingerprint's runtime type; any other fingerprint type yields
            // null.
            if (fingerprint is PartFingerprint)
            {
                return FindPartByFingerprint(fingerprint);
            }
            else if (fingerprint is AssemblyFingerprint)
            {
                return FindAssemblyByFingerprint(fingerprint);
            }
            return null;
        }

        /// <summary>
        /// Forward to the private.
        /// </summary>
        public ICadPart FindPartByFingerprint(ICoreFingerprint fingerprint)
        {
            // The match code is discarded.
            EFingerprintMatchCodes dummy;
            return FindPartByFingerprint(fingerprint, out dummy);
        }

        /// <summary>
        /// Generic part finder.
        /// The only "hinge" is the document ID fragment, which may be a unique ID of an entity.
        /// </summary>
        private ICadPart FindPartByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode)
        {
            // The cast throws InvalidCastException when the fingerprint is not a PartFingerprint.
            PartFingerprint partFingerprint = (PartFingerprint)fingerprint;

            ICadPart foundPart = null;

            // try exact match first of the entity fragment
            if (partFingerprint.EntityId.HasValue)
            {
                // An entity ID in the fingerprint is used only when a part with that ID exists;
                // otherwise the lookup falls through to the next strategy.
                foundPart = PartById(partFingerprint.EntityId.Value);
                if (foundPart != null)
                {
                    outCode = EFingerprintMatchCodes.NoError;
                    return foundPart;
                }
            }

            //try exact match of source CAD ID trail
            foundPart = FindComponentBySourceCadIdTrails(partFingerprint.SourceCadIdTrails, partFingerprint.ActionId) as ICadPart;
            if (foundPart != null)
            {
                outCode = EFingerprintMatchCodes.NoError;
                return foundPart;
            }

            // try an exact match of entity fragment and fingerprint
            IList<ICadPart> candidates = allParts.FindByFingerprint(fingerprint);

            // Exactly one fingerprint candidate is accepted; zero or several fall through to the
            // name and signature match.
            if (candidates.Count == 1)
            {
                outCode = EFingerprintMatchCodes.NoError;
                return candidates[0];
            }

            Dictionary<int, ICadEntity> nameMatches;
            List<ICadEntity> nameMatchesWithSignatures;
            // Fills both match lists from all parts, and ResolveNamesAndSignatures then weighs
            // them together with the fingerprint's name and name index to pick a part and set
            // outCode.
            GetEntityListsMatchingNamesAndSignatures(allParts, partFingerprint, out nameMatches, out nameMatchesWithSignatures);

            // if we have a single strong match use that, but only if this wasn't a lookup to an occurrence in clientland that had the wrong entity id.
            foundPart = (ICadPart) ResolveNamesAndSignatures(nameMatches, partFingerprint.Name, partFingerprint.NameIndex, nameMatchesWithSignatures, out outCode);
            ProEngineerAdvancedNameCandidateType nameCandidateType = GetOldProEngineerAdvancedNameCandidateType(partFingerprint);
            // Only when nothing matched and the name is classified as AfX, the search restarts
            // with a copy of the fingerprint whose name has the match of
            // OldProEngineerAdvancedNameSuffixRegex removed; outCode then comes from that retry.
            if (foundPart == null &&  nameCandidateType == CadDocument.ProEngineerAdvancedNameCandidateType.AfX)
            {
                //pro e advanced assembly fix, create a new fingerprint strip the name such that AfX text is stripped and try again
                // this pro e file might have been an advanced assembly where the model was records
                foundPart = FindPartByFingerprint(partFingerprint.ShallowCopyWithNewName(OldProEngineerAdvancedNameSuffixRegex.Replace(partFingerprint.Name,"")), out outCode);
            }
            return foundPart;
        }

        /// <summary>
        /// Tries each trail in order against the root assembly, starting at trail position 0, and
        /// returns the first component found; null when there are no trails or no root assembly.
        /// </summary>
        private ICadDagComponent FindComponentBySourceCadIdTrails(IEnumerable<SourceCadIdTrail> trails, int searchActionId)
        {
            if (trails == null || this.RootAssembly == null)
            {
                return null;
            }
            foreach (var trail in trails)
            {
                var foundComponent = this.RootAssembly.FindComponentBySourceCadIdTrail(trail, 0, searchActionId);
                if (foundComponent != null)
                {
                    return foundComponent;
                }
            }
            return null;
        }

        public ICadFace FaceByFingerprint(FaceFingerprint dualFingerprint, out EFingerprintMatchCodes outCode)
        {
            // Returns the first face found, or null; outCode is whatever the part lookup set.
            var faces = FacesByFingerprint(dualFingerprint, out outCode);
            if (faces != null && faces.Count > 0)
            {
                return faces[0];
            }
            return null;
        }
        /// <summary>
        /// Finds the first parent assembly in that contains the instance.  If instance is null returns null.
        /// </summary>
        public ICadAssembly FindParentAssembly(ICadInstance instance)
        {
            if (instance == null)
            {
                return null;
            }
            // Linear scan over all assemblies in collection order; when several contain the
            // instance, the first wins.
            return allAssemblies.FirstOrDefault(assembly => assembly.ContainsInstance(instance));
        }

        private IList<ICadFace> FacesByFingerprint(FaceFingerprint dualFingerprint, out EFingerprintMatchCodes outCode)
        {
            ICadPart part = FindPartByFingerprint(dualFingerprint.PartFingerprint, out outCode);
            // A missing part, or a part found with a GeometryMismatch code, yields null without
            // searching any faces.
            if (part == null || outCode == EFingerprintMatchCodes.GeometryMismatch)
            {
                return null;
            }
            return FaceOnMeshPartByFingerprint(dualFingerprint, part);
        }

        private static IList<ICadFace> FaceOnMeshPartByFingerprint(ICoreFingerprint faceFingerprint, ICadPart part)
        {
            // Faces are searched on the part's sharable mesh using the whole face fingerprint.
            return part.GetSharableMesh().FindFacesByFingerprint(faceFingerprint);
        }

        /// <summary>
        /// Forward to the overload with the match code.
        /// </summary>
        public ICadAssembly FindAssemblyByFingerprint(ICoreFingerprint fingerprint)
        {
            EFingerprintMatchCodes dummy;
            return FindAssemblyByFingerprint(fingerprint, out dummy);
        }

        /// <summary>
        /// Generic assembly finder, by entity ID, fingerprint, or name.
        /// </summary>
        public ICadAssembly FindAssemblyByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode)
        {
            // The cast throws InvalidCastException when the fingerprint is not an
            // AssemblyFingerprint.
            AssemblyFingerprint assemblyFingerprint = (AssemblyFingerprint)fingerprint;
            
            ICadAssembly foundAssembly = null;

            // try exact match first of the entity fragment
            if (assemblyFingerprint.EntityId.HasValue)
            {
                foundAssembly = AssemblyById(assemblyFingerprint.EntityId.Value);
                if (foundAssembly != null)
                {
                    outCode = EFingerprintMatchCodes.NoError;
                    return foundAssembly;
                }
            }

            //try exact match of source CAD ID trail
            foundAssembly = FindComponentBySourceCadIdTrails(assemblyFingerprint.SourceCadIdTrails, assemblyFingerprint.ActionId) as ICadAssembly;
            if (foundAssembly != null)
            {
                outCode = EFingerprintMatchCodes.NoError;
                return foundAssembly;
            }

            // try exact match of entity fragment and fingerprint
            IList<ICadAssembly> candidates = allAssemblies.FindByFingerprint(assemblyFingerprint);
            // As with parts, only a single candidate is accepted here.
            if (candidates.Count == 1)
            {
                outCode = EFingerprintMatchCodes.NoError;
                return candidates[0];
            }

            // if it is root, return root, since it always matches itself
            if (assemblyFingerprint.IsRoot)
            {
                // Reached only after the ID, trail and unique-candidate lookups fail; a root
                // fingerprint then resolves to RootAssembly, which is null when the document has
                // no root assembly.
                outCode = EFingerprintMatchCodes.NoError;
                return RootAssembly;
            }

            Dictionary<int, ICadEntity> nameMatches;
            List<ICadEntity> nameMatchesWithSignatures;
            GetEntityListsMatchingNamesAndSignatures(allAssemblies, assemblyFingerprint, out nameMatches, out nameMatchesWithSignatures);

            // if we have a single strong match use that, but only if this wasn't a lookup to an occurrence in client land that had the wrong entity id.
            foundAssembly = (ICadAssembly) ResolveNamesAndSignatures(nameMatches, assemblyFingerprint.Name, assemblyFingerprint.NameIndex, nameMatchesWithSignatures, out outCode);
            if (foundAssembly == null)
            {
                // Classified only after the name and signature match returned nothing.
                ProEngineerAdvancedNameCandidateType nameCandidateType = GetOldProEngineerAdvancedNameCandidateType(assemblyFingerprint);
                if (nameCandidateType == CadDocument.ProEngineerAdvancedNameCandidateType.AfX)
                {
                    //pro e advanced assembly fix, create a new fingerprint strip the name such that AfX text is stripped and try again

                    // this pro e file might have been an advanced assembly where the model was records
                    foundAssembly = FindAssemblyByFingerprint(assemblyFingerprint.ShallowCopyWithNewName(OldProEngineerAdvancedNameSuffixRegex.Replace(assemblyFingerprint.Name, "")), out outCode);
                }
                else if (nameCandidateType == CadDocument.ProEngineerAdvancedNameCandidateType.Asm)
                {
                    // For the Asm type, the name gets .asm appended and the lookup is repeated
                    // through the overload without a match code, so outCode keeps the value set by
                    // the name resolution above.
                    foundAssembly = FindAssemblyByFingerprint(assemblyFingerprint.ShallowCopyWithNewName(assemblyFingerprint.Name + ".asm"));
                }
            }
            return foundAssembly;
        }
    }
}
