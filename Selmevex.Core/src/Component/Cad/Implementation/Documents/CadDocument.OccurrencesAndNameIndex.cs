/*
 * Wires loaded CAD document entities together and maintains the document's occurrence indexes,
 * unique-id checks and same-name indexes. WireCadDocumentEntities links assemblies, parts and
 * instances through id maps, picks the root assembly and then rebuilds the occurrence tree.
 * AddOccurrence and RemoveOccurrence keep the occurrence list, the entity-to-occurrence map and
 * the child-occurrence maps in step, and raise their events only after those indexes are updated.
 * FindIndexOfName numbers entities that share a name and action id, either by scanning the
 * collections or through a cached index built by RebuildFastNameIndex and dropped by
 * ClearFastNameIndex. A nested data connector registers imported attribute types and renames them
 * when data types clash.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Security.Policy;
    using System.Xml.Serialization;
    using Selmevex.Core.Framework.Interfaces;
    using Selmevex.Core.Framework.Interfaces.Applications;
    using Selmevex.Core.Framework.Interfaces.Documents;
    using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
    using Selmevex.Core.Framework.Interfaces.Exceptions;
    using Selmevex.Core.Framework.Interfaces.Framework;
    using Selmevex.Core.Framework.Interfaces.JsonData;
    using Selmevex.Core.Framework.Interfaces.ProcessPlanning;
    using Selmevex.Core.Framework.Interfaces.Serializers;
    using Selmevex.Core.Framework.Interfaces.Utility;
    using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
    using Selmevex.Core.Framework.Implementation.ProcessPlanning;
    using Selmevex.Core.Framework.Implementation.Utility;
    using Selmevex.Core.Component.Cad.Interfaces.Documents.Native;
    using Selmevex.Core.Component.Cad.Interfaces.Documents;
    using Selmevex.Core.Component.Cad.Interfaces.Io.Native;
    using Selmevex.Core.Component.Cad.Interfaces.ProcessPlanning;
    using CadSketch = Selmevex.Core.Component.Cad.Implementation.Documents.CadSketch;
    using Selmevex.Core.Framework.Interfaces.Logging;
    using Selmevex.Core.Framework.Implementation.FileReferencing;
    using Selmevex.Core.Component.Cad.Implementation.Io.Cg;

    /// <summary>
    /// Implements ICadDocument.
    /// </summary>
    public partial class CadDocument : MarshalByRefObject, ICadDocument, IHideableEntityProvider, IFastEntityProvider
    {
        #region Private methods

        /// <summary>
        /// Links entities after loading, using four maps keyed by entity id: component id to its
        /// instance ids, instance id to its current referenced entity id, instance id to its
        /// original referenced entity id, and id to entity. Every assembly and instance id must be
        /// a key in the maps it is looked up in, because the dictionary indexers throw when a key
        /// is missing.
        /// </summary>
        private void WireCadDocumentEntities(
            IDictionary<int, int[]> componentRefIdHash,
            IDictionary<int, int> instanceRefEntIdHash,
            IDictionary<int, int> instanceOriginalRefEntIdHash,
            IDictionary<int, ICadDagBase> cadDocIdHash)
        {
            // wire assemblies and components to their instances
            foreach (var assemblyOrPart in this.Assemblies)
            {
                // add current instances
                foreach (var instanceId in componentRefIdHash[assemblyOrPart.Id])
                {
                    // The "as" cast quietly skips ids that resolve to something other than an
                    // instance, so a wrong id leaves the link unset instead of throwing.
                    var instance = cadDocIdHash[instanceId] as ICadInstance;
                    if (instance != null)
                    {
                        assemblyOrPart.AddInstance(instance);
                    }
                }

                // add original instances (for known DAG links).
                if (componentRefIdHash.Count > 0)
                {
                    // The same instance ids from componentRefIdHash are registered a second time
                    // as original instances.
                    foreach (var instanceId in componentRefIdHash[assemblyOrPart.Id])
                    {
                        var instance = cadDocIdHash[instanceId] as ICadInstance;
                        if (instance != null)
                        {
                            assemblyOrPart.AddOriginalInstance(instance);
                        }
                    }
                }
                else
                {
                    // For configuration-versions we're going to use the current instances as originals.  This means we're
                    //  currently DAG-linked to whatever we're configured to.
                    assemblyOrPart.OverwriteOriginalInstancesWithCurrentInstances();
                }
            }

            // wire instances to components
            foreach (var instance in this.Instances)
            {
                // Both the current and the original reference are resolved through cadDocIdHash; a
                // referenced id that is not a DAG component leaves that property unchanged.
                int referencedEntityId = instanceRefEntIdHash[instance.Id];
                var referencedPart = cadDocIdHash[referencedEntityId] as ICadDagComponent;
                if (referencedPart != null)
                {
                    instance.ReferencedEntity = referencedPart;
                }

                int originalRefEntId = instanceOriginalRefEntIdHash[instance.Id];
                var originalRefPart = cadDocIdHash[originalRefEntId] as ICadDagComponent;
                if (originalRefPart != null)
                {
                    instance.OriginalReferencedEntity = originalRefPart;
                }
            }

            // The root is the assembly with the smallest id, so the first assembly created during
            // loading becomes the root. For example, with assemblies 12, 7 and 30, assembly 7 is
            // chosen. This step is skipped when there are no assemblies.
            if (allAssemblies.Count > 0)
            {
                // Always set the root node, even if this is a part
                ICadAssembly newRoot =
                    this.AssemblyById(this.allAssemblies.Select(assembly => assembly.Id).Min());
                if (newRoot != null)
                {
                    this.RootAssembly = newRoot;
                }
                else
                {
                    Debug.Assert(false, "Why isn't there a root assembly?");
                }
            }

            // Called last, after every instance has its references, so the occurrence tree is
            // built from the links set above.
            this.RebuildOccurrenceTree();
        }

        /// <summary>
        /// Add an occurrence instance to the assembly tree.
        /// </summary>
        /// <param name="occurrence">The occurrence object that will be added to the tree.</param>
        private void AddOccurrence(ICadOccurrence occurrence)
        {
            // Clears the cached list of non-root occurrences so it is recomputed with the new
            // occurrence included.
            this.allOccurrencesExceptRoot = null;
            int entityId = occurrence.Id;

            // Throws CoreException before any index is touched, so a duplicate id leaves the maps
            // unchanged.
            this.CheckForUniqueId(entityId);

            if (occurrence is ICadComponentOccurrence)
            {
                var compOcc = (ICadComponentOccurrence)occurrence;
                this.allComponentOccurrences.Add(compOcc);

                if (compOcc.Instance != null)
                {
                    // The component occurrence is indexed under both its instance id (when it has
                    // an instance) and its DAG component id, so either entity can find it.
                    // RemoveOccurrence removes both entries again.
                    this.entityToOccurrencesMap.Add(compOcc.Instance.Id, compOcc);
                }

                this.entityToOccurrencesMap.Add(compOcc.DagComponent.Id, compOcc);

                if (compOcc.Instance != null)
                {
                    if (compOcc.Instance.SourceCadId != null)
                    {
                        // Trails are only recorded for occurrences whose instance carries a source
                        // CAD id.
                        CadDocument.AddSourceCadIdTrail(compOcc);
                    }
                }
            }
            else
            {
                // Any occurrence that is not a component occurrence must be a child occurrence;
                // another type makes this cast throw InvalidCastException.
                var childOcc = (ICadChildOccurrence)occurrence;
                // The indexer assignment overwrites an existing parent entry for the same id,
                // while the Add on the next line goes into a map keyed by the referenced entity.
                this.childOccurrenceIdToParentMap[childOcc.Id] = childOcc.Parent.Id;
                this.childEntityIdToChildOccurrenceMap.Add(childOcc.ReferencedEntity.Id, childOcc);
            }

            if (this.OccurrenceAdded != null)
            {
                // Raised after all indexing, so handlers can already look the new occurrence up by
                // id.
                this.OccurrenceAdded(this, new EntityIdEventArgs(entityId));
            }
        }

        /// <summary>
        /// Copies the owning assembly's source-CAD-id trails onto the instance, then adds the
        /// occurrence's own trail to its DAG component. The parent must be an assembly occurrence
        /// whose referenced assembly is also an ICadDagComponent, otherwise the casts throw.
        /// </summary>
        private static void AddSourceCadIdTrail(ICadComponentOccurrence occurrence)
        {
            if (occurrence.Instance != null && occurrence.Parent != null)
            {
                ICadAssemblyOccurrence parent = (ICadAssemblyOccurrence)occurrence.Parent;
                occurrence.Instance.AddOwnerAssemblyTrails(
                    ((ICadDagComponent)parent.ReferencedAssembly).SourceCadIdTrails);
            }

            var trail = occurrence.SourceCadIdTrail;
            if (trail != null)
            {
                occurrence.DagComponent.AddSourceCadIdTrail(trail);
            }
        }

        /// <summary>
        /// Throws if the id is outside the generator's valid range, or if it is already used by a
        /// part, instance, assembly, component occurrence, the workspace or a document. The error
        /// message names the existing entity found by EntityById.
        /// </summary>
        public void CheckForUniqueId(int entityId)
        {
            this.cadDocIdGenerator.VerifyIdIsInValidRange(entityId);

            if (this.allParts.ContainsId(entityId) ||
                this.allInstances.ContainsId(entityId) ||
                this.allAssemblies.ContainsId(entityId) ||
                this.allComponentOccurrences.ContainsId(entityId) ||
                this.Workspace.Id == entityId ||
                this.documents.ContainsId(entityId))
            {
                throw new CoreException(
                    String.Format(
                    CultureInfo.CurrentCulture,
                    "Violation of unique entity ID! ID = {0}, Existing entity = {1}",
                    entityId,
                    this.EntityById(entityId)));
            }
        }

        /// <summary>
        /// Collects entities created by the given action, limited to the categories whose bits are
        /// set in entityTypeFlags. Results are grouped by category in the order checked below, and
        /// the list is returned read-only.
        /// </summary>
        public IEnumerable<ICadEntity> EntitiesByActionId(int actionId, EntityType entityTypeFlags)
        {
            var wr = new List<ICadEntity>();

            if ((entityTypeFlags & EntityType.Assembly) != 0)
            {
                wr.AddRange(this.allAssemblies.Where(e => e.ActionId == actionId).Select(e => (ICadEntity)e));
            }

            if ((entityTypeFlags & EntityType.Instance) != 0)
            {
                wr.AddRange(this.allInstances.Where(e => e.ActionId == actionId).Select(e => (ICadEntity)e));
            }

            if ((entityTypeFlags & EntityType.Part) != 0)
            {
                wr.AddRange(this.allParts.Where(e => e.ActionId == actionId).Select(e => (ICadEntity)e));
            }

            // This block is entered if any occurrence-like flag is set, but each occurrence is
            // also tested against the flags itself. For example, asking only for PartOccurrence
            // leaves out assembly occurrences with the same action id.
            if ((entityTypeFlags & (EntityType.AssemblyOccurrence | EntityType.PartOccurrence | EntityType.TubeLineRoute | EntityType.WiringNetwork)) != 0)
            {
                wr.AddRange(
                    this.allComponentOccurrences
                        .Where(e => e.ActionId == actionId && (e.TypeOfEntity & entityTypeFlags) != 0)
                        .Select(e => (ICadEntity)e));
            }

            if ((entityTypeFlags & EntityType.SupplementalGeometry) != 0)
            {
                wr.AddRange(this.SupplementalGeometry.Where(e => e.ActionId == actionId).Select(e => (ICadEntity)e));
            }

            if ((entityTypeFlags & EntityType.Body) != 0)
            {
                wr.AddRange(this.Bodies.Where(e => e.ActionId == actionId).Select(e => (ICadEntity)e));
            }

            if ((entityTypeFlags & EntityType.GdtAnnotation) != 0)
            {
                wr.AddRange(this.GdtAnnotations.Where(e => e.ActionId == actionId).Select(e => (ICadEntity)e));
            }

            if ((entityTypeFlags & EntityType.Views) != 0)
            {
                wr.AddRange(this.ImportedViews.Where(e => e.ActionId == actionId).Select(e => (ICadEntity)e));
                wr.AddRange(this.UserDefinedViews.Where(e => e.ActionId == actionId).Select(e => (ICadEntity)e));
            }

            if ((entityTypeFlags & EntityType.Document) != 0)
            {
                wr.AddRange(this.Documents.Where(e => e.ActionId == actionId).Select(e => (ICadEntity)e));
            }

            if ((entityTypeFlags & EntityType.DocumentPage) != 0)
            {
                wr.AddRange(this.DocumentPages.Where(e => e.ActionId == actionId));
            }

            return wr.AsReadOnly();
        }

        /// <summary>
        /// Reverses AddOccurrence: it detaches the occurrence from its parent, removes it from
        /// every index, tells process planning, and then raises the reindex and removal events in
        /// that order.
        /// </summary>
        private void RemoveOccurrence(ICadOccurrence occurrence)
        {
            this.allOccurrencesExceptRoot = null;

            bool occWasLazyLoaded = false;
            if (occurrence is ICadComponentOccurrence)
            {
                var compOcc = (ICadComponentOccurrence)occurrence;
                if (compOcc.Parent != null)
                {
                    ((ICadAssemblyOccurrence)compOcc.Parent).RemoveChildNode(compOcc);
                }

                this.allComponentOccurrences.RemoveById(compOcc.Id);

                if (compOcc.Instance != null)
                {
                    this.entityToOccurrencesMap.RemoveListItem(compOcc.Instance.Id, compOcc);
                }

                // The bool returned by removing the DAG component entry is passed to the
                // OccurrenceRemoved handlers through RemoveOccurrenceEventArgs.
                occWasLazyLoaded = this.entityToOccurrencesMap.RemoveListItem(compOcc.DagComponent.Id, compOcc);
            }
            else
            {
                var childOcc = (ICadChildOccurrence)occurrence;
                this.childOccurrenceIdToParentMap.Remove(childOcc.Id);
                this.childEntityIdToChildOccurrenceMap.RemoveListItem(childOcc.ReferencedEntity.Id, childOcc);
            }

            this.processPlanning.RemoveOccurrence(occurrence);
            this.SendBrokeredEvent(BrokeredEventType.OccurrencesReindexed, null);

            if (this.OccurrenceRemoved != null)
            {
                this.OccurrenceRemoved(this, new RemoveOccurrenceEventArgs(occurrence.Id, occWasLazyLoaded));
            }
        }

        /// <summary>
        /// Returns false when either fingerprint is null, when the two have different runtime
        /// types, or when either one cannot be resolved to an entity. Otherwise the resolved
        /// entities are compared by id, not by reference.
        /// </summary>
        public bool DoBothFingerprintsReferToTheSameEntity(ICoreFingerprint fp1, ICoreFingerprint fp2)
        {
            if (fp1 == null || fp2 == null)
            {
                return false;
            }

            if (fp1.GetType() != fp2.GetType())
            {
                return false;
            }

            ICadEntity entity1 = this.FindEntityByFingerprint(fp1);
            ICadEntity entity2 = this.FindEntityByFingerprint(fp2);

            if (entity1 == null || entity2 == null)
            {
                return false;
            }

            return entity1.Id == entity2.Id;
        }

        /// <summary>
        /// Returns how many earlier entities of the same kind share this entity's Name and
        /// ActionId, so the first one gets 0. Only parts, instances and assemblies are accepted;
        /// any other entity throws. For example, for parts A, B, A, A with the same action id, the
        /// last A gets 2.
        /// </summary>
        public int FindIndexOfName(ICadDagBase inEntity)
        {
            IEnumerable collection;
            Dictionary<ICadDagBase, int> nameIndexMap;
            if (inEntity is ICadPart)
            {
                collection = this.allParts;
                nameIndexMap = this.partNameIndexMap;
            }
            else if (inEntity is ICadInstance)
            {
                collection = this.allInstances;
                nameIndexMap = this.instanceNameIndexMap;
            }
            else if (inEntity is ICadAssembly)
            {
                collection = this.allAssemblies;
                nameIndexMap = this.assemblyNameIndexMap;
            }
            else
            {
                throw new Exception("Bad entity type");
            }

            // We would never automatically bump up the 0 index if there are no others.  So it just
            //  always seemed to imply that there was another one - that this was the 0 index.  This
            //  caused us to always get "(0)" appended to the end of names.  So for 0, we now return 0
            //  making it no longer necessary to use the "(1)" convention - since this really means 2.
            int count = 0;
            // With a cached index, an entity added after the last RebuildFastNameIndex is not in
            // the map and gets 0, so the cache must be rebuilt or cleared after the collections
            // change.
            if (nameIndexMap != null)
            {
                if (nameIndexMap.TryGetValue(inEntity, out count))
                {
                    return count;
                }
                else
                {
                    return 0;
                }
            }

            // Slow path without a cache: it counts matches until it reaches the entity itself. If
            // the entity is not in the collection, the total number of same-name, same-action
            // matches is returned.
            foreach (ICadDagBase entity in collection)
            {
                if (entity.Equals(inEntity))
                {
                    return count;
                }

                // same name and action ID -- same file
                if (inEntity.Name == entity.Name && inEntity.ActionId == entity.ActionId)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Builds the cached indexes used by FindIndexOfName so lookups avoid a linear scan. The
        /// values match the slow path because both count matches in collection order.
        /// </summary>
        public void RebuildFastNameIndex()
        {
            this.partNameIndexMap = CadDocument.CreateNameIndexMap(this.allParts);
            this.instanceNameIndexMap = CadDocument.CreateNameIndexMap(this.allInstances);
            this.assemblyNameIndexMap = CadDocument.CreateNameIndexMap(this.allAssemblies);
        }

        /// <summary>
        /// Gives each entity its position among earlier entities with the same Name and ActionId.
        /// For example, entities X(action 5), Y(action 5), X(action 5) map to 0, 0, 1. Add throws
        /// if the same entity appears twice in the collection.
        /// </summary>
        private static Dictionary<ICadDagBase, int> CreateNameIndexMap(IEnumerable collection)
        {
            Dictionary<ICadDagBase, int> indexMap = new Dictionary<ICadDagBase, int>();
            Dictionary<NameIndexMapKey, int> countMap = new Dictionary<NameIndexMapKey, int>();

            foreach (ICadDagBase cadEntity in collection)
            {
                NameIndexMapKey key = new NameIndexMapKey(cadEntity);
                int count = 0;
                // The first entity for a key stores 0. Each later entity increments the stored
                // count and takes the new value.
                if (!countMap.ContainsKey(key))
                {
                    countMap.Add(key, count);
                }
                else
                {
                    countMap[key]++;
                    count = countMap[key];
                }

                indexMap.Add(cadEntity, count);
            }

            return indexMap;
        }

        /// <summary>
        /// Setting the maps to null makes FindIndexOfName scan the collections again.
        /// </summary>
        public void ClearFastNameIndex()
        {
            this.partNameIndexMap = null;
            this.instanceNameIndexMap = null;
            this.assemblyNameIndexMap = null;
        }

        /// <summary>
        /// Dictionary key that treats two entities as equal when their Name and ActionId match. The
        /// hash is computed once from both values, and Name must not be null when the key is built.
        /// </summary>
        private struct NameIndexMapKey
        {
            private readonly ICadDagBase entity;
            private readonly int hashCode;

            public NameIndexMapKey(ICadDagBase entity)
            {
                this.entity = entity;
                this.hashCode = entity.Name.GetHashCode() ^ entity.ActionId.GetHashCode();
            }

            public override int GetHashCode()
            {
                return this.hashCode;
            }

            public override bool Equals(object obj)
            {
                // The unboxing cast means Equals throws for any object that is not a
                // NameIndexMapKey.
                var other = (NameIndexMapKey)obj;

                return other.entity.Name == this.entity.Name && other.entity.ActionId == this.entity.ActionId;
            }
        }

        #endregion

        #region ICadDocument Members

        public IResourceManager ResourceManager
        {
            get { return resourceManager; }
        }

        #endregion

        #region ICadProduct Members

        /// <summary>
        /// True if the document has at least one assembly, at least one document, or any imported
        /// attribute on the workspace.
        /// </summary>
        public bool HasAnyData
        {
            get
            {
                return this.AssemblyCount > 0 ||
                    this.DocumentCount > 0 ||
                    this.Workspace.ImportedAttributeCount > 0;
            }
        }

        #endregion

        #region Imported attribute DAC support

        [Obfuscation(Exclude = true)]
        private partial class ImportedAttributeDataConnector : AttributeDataConnector
        {
            /// <summary>
            /// Registered under the fixed Imported connector id, so all imported attributes share
            /// this one connector.
            /// </summary>
            public ImportedAttributeDataConnector(AttributeDataConnectorModel dataModel)
                : base(KnownDataConnectorIds.Imported, dataModel)
            {
            }

            /// <summary>
            /// Returns the display name of the data connector.
            /// </summary>
            public override string DisplayName
            {
                get { return this.SimpleDisplayName; }
            }

            /// <summary>
            /// Returns the simple display name of the data connector.
            /// </summary>
            public override string SimpleDisplayName
            {
                get { return "Imported Attributes"; }
            }

            /// <summary>
            /// Registers an imported value. We need to do some work here, since
            /// imported objects can (very rarely) have attributes named the same as
            /// other imported objects but of different data types.
            ///
            /// We also need to make sure they all associate with just one data connector.
            /// </summary>
            public DynamicAttributeId AddImportedAttributeValue(
                IDynamicObject objectContext,
                DynamicAttributeId attributeId,
                Type dataType,
                int importingActionId,
                IEnumerable<DynamicAttributeId> potentialConflicts)
            {
                // Returns the id actually used, which may differ from the one passed in, so
                // callers must store the returned id.
                string originalAttributeName = attributeId.Name;
                IDynamicAttributeType attribType = objectContext.ObjectType.GetAttribute(attributeId);
                if (attribType == null || attribType.DataType != dataType)
                {
                    // The existing attribute has a different data type, so a free name is found by
                    // appending 1, 2, and so on to the original name. For example, if "Mass" is a
                    // double and the incoming value is a string, "Mass1" is tried, then "Mass2" if
                    // "Mass1" exists or is listed in potentialConflicts.
                    if (attribType != null)
                    {
                        int suffix = 1;
                        do
                        {
                            attributeId = new DynamicAttributeId(
                                DynamicAttributeId.ImportedAttributeIdBase,
                                originalAttributeName + suffix,
                                true);
                            suffix++;
                        }
                        while (objectContext.ObjectType.GetAttribute(attributeId) != null ||
                               (potentialConflicts != null && potentialConflicts.Contains(attributeId)));
                    }

                    // Reached both for a new name and for a renamed clash. When no attribute
                    // existed, the original id is used as is, without checking potentialConflicts.
                    attribType = new DynamicAttributeType(
                        this,
                        attributeId,
                        attributeId.Name,
                        dataType);

                    // Any datatable is going to need the attribute grid - otherwise
                    //  all imported GD&T tables won't show up.
                    if (dataType == typeof(DataTable))
                    {
                        attribType.UserInterfaceWidget = new UiWidgetInfo(CommonUiWidget.AttributeGrid);
                    }

                    objectContext.ObjectType.AddAttribute(attribType);
                }

                // Runs for both reused and newly created types, so the creating action id is
                // always set to the current import.
                attribType.SetCreatingActionId(importingActionId);

                // Wiring is added only once per attribute id, which keeps every imported attribute
                // tied to this single connector.
                if (this.GetSupportedAttribute(attributeId) == null)
                {
                    var wiring = new AttributeWiring(
                        attribType,
                        new CoreDynamicObjectTypeCollection { objectContext.ObjectType });

                    this.AddSupportedAttribute(wiring);
                }

                return attributeId;
            }

            public override object GetValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId)
            {
                // The context must be an ICadEntity; the value comes from that entity's own
                // imported-attribute store.
                return ((ICadEntity)nativeAndDynamicObjectContext).GetImportedAttributeValue(attributeId);
            }
        }

        #endregion

        /// <summary>
        /// A write-only stream that discards all data: writes and flushes do nothing, reads return
        /// 0 bytes, Length is always 0, and Seek returns 0 without moving. Position is a plain
        /// property that keeps whatever value is assigned to it.
        /// </summary>
        [Obfuscation(Exclude = true)]
        private class ThrowawayStream : Stream
        {
            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                return 0;
            }

            public override void SetLength(long value)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return 0;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
            }

            public override bool CanRead
            {
                get { return false; }
            }
            public override bool CanSeek
            {
                get { return false; }
            }
            public override bool CanWrite
            {
                get { return true; }
            }
            public override long Length
            {
                get { return 0; }
            }
            public override long Position { get; set; }
        }

        /// <summary>
        /// Matches "_af" followed by one or more digits anywhere in a string. The pattern is
        /// compiled once and shared, and matching ignores the current culture.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OldProEngineerAdvancedNameSuffixRegex =
            new System.Text.RegularExpressions.Regex(@"_af\d+", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}
