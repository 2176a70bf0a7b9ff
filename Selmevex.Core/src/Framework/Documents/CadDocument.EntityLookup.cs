/*
 * Resolves the entities of a CAD document (parts, assemblies, instances, occurrences, views, GD&T,
 * supplemental geometry, overlay text boxes, bodies, faces and edges) from numeric ids, names,
 * core entity ids and fingerprints, and rewires owner links after deserialization.
 * Definition-level lookups go through the id tables allParts, allAssemblies and allInstances, or
 * scan the Parts, Assemblies and Instances sequences by name. Occurrence-level lookups walk a
 * breadcrumb path down from the root occurrence. FixCadAssembly recursively walks an assembly's
 * instances, registering each newly met assembly and part and pointing their children, faces and
 * bodies back to their owners. The export root chosen by RootComponentForExport also drives
 * RootOccurrenceForExport and both bounding box properties, and the code collects view, animation
 * and planning usages of occurrences and keeps a per-object cache of offline attribute values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    public partial class CadDocument : MarshalByRefObject, ICadDocument
    {
        #region post deserialize
        /// <summary>
        /// Walks the instances of cadAssembly depth-first, giving each instance this document as
        /// owner and registering it, then registers each referenced assembly or part the first time
        /// its id is met. The ContainsId checks run before recursion, so an assembly or part
        /// referenced from several places is fixed up and added once, and recursion stops at
        /// assemblies already registered. The starting assembly itself is not added here; only what
        /// its instances reach is added.
        /// </summary>
        private void FixCadAssembly(ICadAssembly cadAssembly)
        {
            foreach (ICadInstance instance in cadAssembly.Instances)
            {
                instance.OwnerCadDoc = this;
                // Every instance of a visited assembly is registered, even when the part or
                // assembly it references was registered earlier.
                AddInstance(instance);

                // An instance that references an assembly is handled only as an assembly; the part
                // branch is tried only when ReferencedAssembly is null.
                ICadAssembly newAssembly = instance.ReferencedAssembly;
                if (newAssembly != null)
                {
                    if (!allAssemblies.ContainsId(newAssembly.Id))
                    {
                        // GD&T annotations and supplemental geometry are joined into one sequence
                        // of displayable children, so both kinds get the new assembly as their
                        // owner component.
                        foreach (var child in newAssembly.GdtAnnotations.Cast<ICadDisplayableChild>().Concat(newAssembly.SupplementalGeometry))
                        {
                            child.OwnerComponent = newAssembly;
                        }
                        newAssembly.OwnerCadDoc = this;
                        // Adding before the recursive call means a later reference back to this
                        // assembly from deeper down finds it registered and is skipped.
                        AddAssembly(newAssembly);
                        FixCadAssembly(newAssembly);
                    }
                }
                else
                {
                    ICadPart part = instance.ReferencedPart;
                    if ((part != null) && (!allParts.ContainsId(part.Id)))
                    {
                        // Faces come from GetFaces and fall back to GetBodyFaces when that yields
                        // null or nothing. They become an empty array if both are null or either
                        // call throws, so a part whose faces can't be read is still registered,
                        // with its bodies and children fixed up.
                        IEnumerable<ICadFace> faces;
                        try
                        {
                            faces = part.GetFaces();
                            // Count() enumerates the whole sequence just to test whether it is
                            // empty.
                            if (faces == null || faces.Count() == 0)
                            {
                                faces = part.GetBodyFaces();
                            }
                            if (faces == null)
                            {
                                faces = new ICadFace[0];
                            }
                        }
                        catch
                        {
                            faces = new ICadFace[0];
                        }
                        foreach (ICadFace face in faces)
                        {
                            face.OwnerPart = part;
                        }
                        // Each modifiable body gets the part as owner, and the body it returns is
                        // tied to both this document and the part.
                        foreach (ICadModifiableBody modifiableBody in part.ModifiableBodies)
                        {
                            modifiableBody.OwnerPart = part;
                            var body = modifiableBody.GetBody();
                            body.OwnerCadDoc = this;
                            body.OwnerComponent = part;
                        }
                        foreach (var child in part.GdtAnnotations.Cast<ICadDisplayableChild>().Concat(part.SupplementalGeometry))
                        {
                            child.OwnerComponent = part;
                        }
                        AddPart(part);
                        part.OwnerCadDoc = this;
                    }
                }
            }
        }
        #endregion



        #region Public Methods
        #region carry-overs from IVisual
        public ICadAssemblyOccurrence RootOccurrence => rootOccurrence;

        public ICadAssembly RootAssembly
        {
            get { return rootDagAssembly; }
            // The value must be a CadDocAssembly, because the cast throws InvalidCastException for
            // any other ICadAssembly implementation. After the root name is forced, an empty
            // published name is filled with RootAssemblyPublishedName, while a non-empty one is
            // kept.
            set 
            { 
                rootDagAssembly = (CadDocAssembly)value; 
                rootDagAssembly.ForceSetNameToBeRoot();
                if (String.IsNullOrEmpty(RootAssembly.PublishedName))
                {
                    RootAssembly.PublishedName = RootAssemblyPublishedName;
                }
            }
        }

        public ICadComponentOccurrence RootOccurrenceForExport
        {
            get
            {
                // Read once into a local because RootComponentForExport recomputes its answer on
                // every access.
                var rootComponentForExport = RootComponentForExport;

                // Null when no root assembly is set, because RootComponentForExport then returns
                // the null rootDagAssembly, or when the chosen child references no entity.
                if (rootComponentForExport == null)
                {
                    return null;
                }

                // When the export root is the root assembly itself, the root occurrence is used.
                // Otherwise the export root is the single identity-transformed child chosen by
                // RootComponentForExport, and its first non-deleted occurrence is returned; First
                // throws InvalidOperationException if all of its occurrences are deleted.
                if (RootAssembly.Id == rootComponentForExport.Id)
                {
                    return rootOccurrence;
                }

                return rootComponentForExport.Occurrences.Where(o => !o.IsDeleted).First();
            }
        }

        /// <summary>
        /// Skips the root assembly and exports its only child when the root carries nothing of its
        /// own. The root must not be marked CollapseOnExport, must have no GD&amp;T, supplemental
        /// geometry or views, and must have exactly one non-deleted instance whose transform is
        /// identity. For example, a root with two instances, or with one instance translated by any
        /// amount, or with one attached view, exports the root itself. The result may be a part or
        /// an assembly, whichever the instance references.
        /// </summary>
        public ICadDagComponent RootComponentForExport
        {
            get
            {
                //Check whether the root instance should be export to enable getting it's transform and properties
                if (rootDagAssembly != null &&
                    !rootDagAssembly.CollapseOnExport &&
                    rootDagAssembly.GdtCount == 0 &&
                    rootDagAssembly.SupplementalGeometryCount == 0 &&
                    rootDagAssembly.ViewCount == 0)
                {
                    // Deleted instances are filtered out first, so a root with one live instance
                    // and any number of deleted ones still qualifies.
                    var rootInstances = rootDagAssembly.Instances.Where(i => !i.IsDeleted).ToArray();
                    //If root instance can be exported without adding an XML attribute then use the child as the root 
                    if (rootInstances.Length == 1)
                    {
                        var rootInstance = rootInstances[0];
                        if (rootInstance.Transform.IsIdentity())
                        {
                            return rootInstance.ReferencedEntity;
                        }
                    }
                }

                return RootAssembly;
            }
        }

        #endregion

        #region Count
        public int AssemblyCount => allAssemblies.Count;
        public int InstanceCount => allInstances.Count;
        public int OccurrenceCount => allComponentOccurrences.Count;
        #endregion

        #region Partlookup..
        /// <summary>
        /// Id lookups go through the allParts table, while the name lookups below scan Parts in its
        /// enumeration order.
        /// </summary>
        public ICadPart PartById(int partId)
        {
            return allParts.FindByPrimaryId(partId);
        }

        /// <summary>
        /// Returns the first part whose name is exactly equal under ordinal, case-sensitive string
        /// equality, or null.
        /// </summary>
        public ICadPart PartByName(string name)
        {
            return Parts.FirstOrDefault(p => p.Name == name);
        }
        /// <summary>
        /// Returns the zero-based nameIndex-th part with this name in Parts order. For parts named
        /// A, B, A, A, a nameIndex of 1 skips the first A and returns the third part, while a
        /// nameIndex of 3 or any negative value returns null.
        /// </summary>
        public ICadPart PartByNameAndCount(string name, int nameIndex)
        {
            int replaceIndex = 0;
            foreach (var p in Parts)
            {
                if (p.Name == name)
                {
                    if (replaceIndex == nameIndex)
                    {
                        return p;
                    }
                    ++replaceIndex;
                }
            }
            return null;
        }
        /// <summary>
        /// Scans every part and returns the match only when exactly one part has this name. No
        /// match and two or more matches both give null, so callers cannot tell the two cases
        /// apart.
        /// </summary>
        public ICadPart PartByNameUnique(string name)
        {
            ICadPart foundPart = null;
            int foundCount = 0;
            foreach (var p in Parts)
            {
                if (p.Name == name)
                {
                    foundPart = p;
                    ++foundCount;
                }
            }
            if (foundCount > 1)
            {
                return null;
            }
            return foundPart;
        }
        
        /// <summary>
        /// Same uniqueness rule as PartByNameUnique, applied to PublishedName instead of Name.
        /// </summary>
        public ICadPart PartByPublishedNameUnique(string name)
        {
            ICadPart foundPart = null;
            int foundCount = 0;
            foreach (var p in Parts)
            {
                if (p.PublishedName == name)
                {
                    foundPart = p;
                    ++foundCount;
                }
            }
            if (foundCount > 1)
            {
                return null;
            }
            return foundPart;
        }
        #endregion

        #region  assemblylookup..
        public ICadAssembly AssemblyById(int assemblyId)
        {
            return allAssemblies.FindByPrimaryId(assemblyId);
        }

        /// <summary>
        /// First assembly with an exactly equal name, or null.
        /// </summary>
        public ICadAssembly AssemblyByName(string name)
        {
            return Assemblies.FirstOrDefault(assy => assy.Name == name);
        }

        /// <summary>
        /// Same zero-based nth-match rule as PartByNameAndCount, applied over Assemblies.
        /// </summary>
        public ICadAssembly AssemblyByNameAndCount(string name, int nameIndex)
        {
            int replaceIndex = 0;
            foreach (var p in Assemblies)
            {
                if (p.Name == name)
                {
                    if (replaceIndex == nameIndex)
                    {
                        return p;
                    }
                    ++replaceIndex;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first assembly that matches both name and action id, so the name alone does
        /// not decide when several assemblies share it.
        /// </summary>
        public ICadAssembly AssemblyByNameAndActionId(string name, int actionId)
        {
            var foundAssemblies = Assemblies.Where(assy => assy.Name == name);
            foreach (var foundAssembly in foundAssemblies)
            {
                if ( foundAssembly.ActionId == actionId)
                {
                    return foundAssembly;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null on zero or duplicate matches. Each match is cast to CadDocAssembly, so a
        /// matching assembly of another implementation throws InvalidCastException.
        /// </summary>
        public ICadAssembly AssemblyByNameUnique(string name)
        {
            CadDocAssembly foundPart = null;
            int foundCount = 0;
            foreach (var p in Assemblies)
            {
                if (p.Name == name)
                {
                    foundPart = (CadDocAssembly)p;
                    ++foundCount;
                }
            }
            if (foundCount > 1)
            {
                return null;
            }
            return foundPart;
        }
        /// <summary>
        /// Published-name counterpart of AssemblyByNameUnique, with the same cast and the same null
        /// result on no match or duplicates.
        /// </summary>
        public ICadAssembly AssemblyByPublishedNameUnique(string name)
        {
            CadDocAssembly foundPart = null;
            int foundCount = 0;
            foreach (var p in Assemblies)
            {
                if (p.PublishedName == name)
                {
                    foundPart = (CadDocAssembly)p;
                    ++foundCount;
                }
            }
            if (foundCount > 1)
            {
                return null;
            }
            return foundPart;
        }
        #endregion

        #region instancelookup..
        public ICadInstance InstanceById(int instanceId)
        {
            return allInstances.FindByPrimaryId(instanceId);
        }

        public ICadInstance InstanceByName(string name)
        {
            return Instances.FirstOrDefault(instance => instance.Name == name);
        }
        /// <summary>
        /// Zero-based nth instance with this name in Instances order, or null when fewer matches
        /// exist.
        /// </summary>
        public ICadInstance InstanceByNameAndCount(string name, int nameIndex)
        {
            int replaceIndex = 0;
            foreach (var instance in Instances)
            {
                if (instance.Name == name)
                {
                    if (replaceIndex == nameIndex)
                    {
                        return instance;
                    }
                    ++replaceIndex;
                }
            }
            return null;
        }
        /// <summary>
        /// The uniqueness rule is left entirely to FindInstanceByNameUnique.
        /// </summary>
        public ICadInstance InstanceByNameUnique(string name)
        {
            return FindInstanceByNameUnique(name);
        }
        #endregion

        #region opportunity occurrence lookup..
        /// <summary>
        /// Dispatches on the runtime fingerprint type, testing in this order and returning the
        /// result of the first test that matches; a fingerprint of any other type yields null.
        /// Occurrence GD&amp;T, supplemental geometry and overlay text box fingerprints share a
        /// resolver with their definition-level forms. The Temporary kinds resolve through a
        /// breadcrumb path.
        /// </summary>
        public ICadEntity FindHideableEntityByFingerprint(ICoreFingerprint fingerprint)
        {
            if (fingerprint is OccurrenceFingerprint)
            {
                return FindOccurrenceByFingerprint(fingerprint);
            }

            if (fingerprint is GdtOccurrenceFingerprint || fingerprint is GdtFingerprint)
            {
                return FindGdtByFingerprint(fingerprint);
            }
            if (fingerprint is SupplementalGeometryOccurrenceFingerprint || fingerprint is SupplementalGeometryFingerprint)
            {
                return FindSupplementalGeometryByFingerprint(fingerprint);
            }
            if (fingerprint is OverlayTextBoxOccurrenceFingerprint || fingerprint is OverlayTextBoxFingerprint)
            {
                return FindOverlayTextBoxByFingerprint(fingerprint);
            }
            // Plain entity-id fingerprints go through FindEntityByCoreEntityId, which throws for
            // face, edge and unlisted entity types.
            if (fingerprint is EntityIdFingerprint fp)
            {
                return FindEntityByCoreEntityId(fp.EntityId);
            }
            if (fingerprint is BodyOccurrenceCaxFingerprint fb)
            {
                return FindBodyOccurrenceByFingerprint(fb);
            }
            if (fingerprint is TemporaryOccurrencesFingerprint ft)
            {
                return OccurrenceByBreadcrumb(ft.BreadCrumbPath.Path);
            }
            if(fingerprint is TemporaryGdtFingerprint td)
            {
                return FindGdtByBreadcrumb(td);
            }
            if (fingerprint is TemporarySupplementalGeometryFingerprint geo)
            {
                return FindSupplementalGeometryByBreadcrumb(geo);
            }

            return null;
        }

        /// <summary>
        /// Looks up the owning component by ComponentId, then searches its occurrences. A null
        /// OccurrencePath searches all of them; otherwise only occurrences with an equal breadcrumb
        /// are searched. A node with a SourceCadId is matched only on that id, and a node without
        /// one is matched on the displayable child's name, and the first node that passes is
        /// returned. For example, a node whose name matches but whose SourceCadId differs is
        /// skipped.
        /// </summary>
        private ICadEntity FindSupplementalGeometryByBreadcrumb(TemporarySupplementalGeometryFingerprint geometryFingerprint)
        {
            int componentId = geometryFingerprint.ComponentId;
            // Null when the id names no entity, or names an entity that is not a DAG component,
            // and the method then returns null.
            var component = EntityById(componentId) as ICadDagComponent;

            CadDocBreadCrumbPath breadCrumb = geometryFingerprint.OccurrencePath;
            if (component != null)
            {
                foreach (var occurrence in component.Occurrences)
                {
                    if (breadCrumb != null && !breadCrumb.Equals(occurrence.BreadCrumbPath))
                    {
                        continue;
                    }

                    foreach (var supplementalOccurrence in occurrence.SupplementalGeometryNodes)
                    {
                        if (supplementalOccurrence.SupplementalGeometry.SourceCadId != null)
                        {
                            if (supplementalOccurrence.SupplementalGeometry.SourceCadId != geometryFingerprint.SupplementalGeometryId)
                            {
                                continue; ;
                            }

                            return supplementalOccurrence;
                        }
                        if (supplementalOccurrence.DisplayableChild.Name == geometryFingerprint.Name)
                        {
                            return supplementalOccurrence;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as FindSupplementalGeometryByBreadcrumb, run over GD&amp;T nodes:
        /// SourceCadId is compared with GdtId when present, and otherwise the annotation name is
        /// compared with the fingerprint name.
        /// </summary>
        private ICadEntity FindGdtByBreadcrumb(TemporaryGdtFingerprint gdtFingerprint)
        {
            int componentId = gdtFingerprint.ComponentId;
            var component = EntityById(componentId) as ICadDagComponent;

            CadDocBreadCrumbPath breadCrumb = gdtFingerprint.OccurrencePath;
            if (component != null)
            {
                foreach (var occurrence in component.Occurrences)
                {
                    if (breadCrumb != null && !breadCrumb.Equals(occurrence.BreadCrumbPath))
                    {
                        continue;
                    }

                    foreach (var gdtOccurrence in occurrence.GdtNodes)
                    {
                        if (gdtOccurrence.Gdt.SourceCadId != null)
                        {
                            if (gdtOccurrence.Gdt.SourceCadId != gdtFingerprint.GdtId)
                            {
                                continue; ;
                            }

                            return gdtOccurrence;
                        }
                        if (gdtOccurrence.Gdt.Name == gdtFingerprint.Name)
                        {
                            return gdtOccurrence;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The id is tried as a part first and then as an assembly, so if a part and an assembly
        /// share the id the part wins. Returns the first annotation with an exactly equal name, or
        /// null when the component or the name is not found.
        /// </summary>
        public ICadGdtAnnotation FindGdtAnnotationByName(int componentId, string name)
        {
            ICadDagComponent component = PartById(componentId);
            if (component == null)
            {
                component = AssemblyById(componentId);
            }
            if (component == null)
            {
                return null;
            }
            return component.GdtAnnotations.FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// Same part-then-assembly resolution as FindGdtAnnotationByName, searching overlay text
        /// boxes instead.
        /// </summary>
        public ICadOverlayTextBox FindOverlayTextBoxByName(int componentId, string name)
        {
            ICadDagComponent component = PartById(componentId);
            if (component == null)
            {
                component = AssemblyById(componentId);
            }
            if (component == null)
            {
                return null;
            }
            return component.OverlayTextBoxes.FirstOrDefault(p => p.Name == name);
        }

        public ICadGdtAnnotation GdtAnnotationById(int componentId, int gdtId)
        {
            //Some CAD files may append/choose "instance" to component name, thus the component parameter may be for the wrong assembly; we have seen this for VALBEZA Creo parts in assemblies.
            //Even in those cases, all components normally have globally unique id's, so we can just re-use the global one gdt-id to component id mapping:
            return GdtById(gdtId);
        }

        #endregion

        #region Views And Animation and AnimationFrame


        /// <summary>
        /// Mark occurrence of assemblies that have something other than an identity transform.
        /// Return opportunities which might need transformation, as they depend in whole or in part on the assemblyOccurrences.
        /// Are these really important for GD&amp;T ? - maybe they are important for the write back method of applying instances of assemblies ?
        /// As we can't apply an instance of an assembly, where the id map may already have changed by applying child parts. 
        /// </summary>
        /// <param name="occurrenceIdToSubTreeMap">Caller may compute this for performance, or may pass null and we will compute for his convenience.</param>

        public Dictionary<ICadEntity, List<EntityUsage>> GetOccurrenceUsagesIgnoringLegalCollapseViewsUnderSpecifiedAssemblyOccurrences(
            IEnumerable<ICadAssemblyOccurrence> assemblyOccurrences,
            Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
        {
            // Keyed by the used entity, with each value listing every usage recorded for it, so
            // one entity can collect several view, animation and planning usages.
            var usages = new Dictionary<ICadEntity, List<EntityUsage>>();

            // Used as a set of imported views to leave out; each value just repeats its key.
            var importedViewsToIgnore = new Dictionary<INamedView, INamedView>();
            // For each given assembly occurrence, a view of its assembly is left out when,
            // transformed to that occurrence, it shows every subtree occurrence that is not an
            // ICadChildOccurrence. View occurrences found deeper in the subtree, under a parent
            // other than this assembly occurrence, are left out unconditionally.
            foreach (ICadAssemblyOccurrence assemblyOccurrence in assemblyOccurrences)
            {
                ICadOccurrence[] subTree = assemblyOccurrence.GetSubtreeOccurrences(occurrenceIdToSubTreeMap);
                foreach (INamedView view in assemblyOccurrence.ReferencedAssembly.Views)
                {
                    var transformedView = new EvaluatedNamedView(
                        view.TransformWithRespectToOwnerOccurrence(assemblyOccurrence, this), this, occurrenceIdToSubTreeMap);
                    var visibleOccurrences = transformedView.GetAllVisibleOccurrences().ToDictionary(o => o, o => o);
                    // All is true for an empty subtree, so in that case the view is left out.
                    if (subTree.All(o => o is ICadChildOccurrence || visibleOccurrences.ContainsKey(o)))
                    {
                        importedViewsToIgnore[view] = view;
                    }
                }
                foreach (ICadViewOccurrence viewOccurrence in subTree.OfType<ICadViewOccurrence>())
                {
                    if (viewOccurrence.Parent != assemblyOccurrence)
                    {
                        importedViewsToIgnore[viewOccurrence.View] = viewOccurrence.View;
                    }
                }
            }
            // Deleted imported views are left out whether or not they belong to the given
            // assemblies.
            foreach (var deletedView in ImportedViews.Where(v => v.IsDeleted))
            {
                importedViewsToIgnore[deletedView] = deletedView;
            }
            // The remaining imported views and every user-defined view count as View usages;
            // user-defined views are not filtered at all.
            foreach (var importedView in ImportedViews.Where(v => !importedViewsToIgnore.ContainsKey(v)))
            {
                AddEntityUsages(usages, importedView, EntityUsageType.View);
            }
            foreach (var view in allUserDefinedViews)
            {
                AddEntityUsages(usages, view, EntityUsageType.View);
            }
            // Each animation frame contributes its contained view as an Animation usage, and null
            // frames are skipped.
            foreach (var animation in orderedAnimations)
            {
                foreach(var frame in animation.Frames.Where(s=>s != null))
                {
                    AddEntityUsages(usages, frame.ContainedView, EntityUsageType.Animation);
                }
            }

            // Each planning step creates one EntityUsage keyed by the step. That same object is
            // appended to the list of every occurrence assigned to the step, and the occurrence is
            // the first item of each tuple.
            foreach (var kv in processPlanning.StepAssignments)
            {
                var usage = new EntityUsage(EntityUsageType.Planning, kv.Key);
                foreach (var occ in kv.Value)
                {
                    var occId = occ.Item1;

                    List<EntityUsage> entityUsages;
                    // TryGetValue leaves entityUsages null for an unseen key, so a list is created
                    // and stored before the first add.
                    usages.TryGetValue(occId, out entityUsages);
                    if (entityUsages == null)
                    {
                        entityUsages = new List<EntityUsage>();
                        usages.Add(occId, entityUsages);
                    }
                    entityUsages.Add(usage);
                }
            }
            return usages;
        }

        #endregion

        #region Offline Values

        /// <summary>
        /// Values are keyed by the object's UniqueId together with the attribute id, so two objects
        /// with the same UniqueId share values. Returns null both when nothing was stored and when
        /// null itself was stored.
        /// </summary>
        public object GetOfflineValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId)
        {
            var key = new CacheKey(nativeAndDynamicObjectContext.UniqueId, attributeId);
            OfflineValue offlineValue;
            offlineValues.TryGetValue(key, out offlineValue);
            return offlineValue?.Value;
        }

        /// <summary>
        /// Overwrites any earlier value for the same object and attribute. Storing null keeps an
        /// entry whose value is null.
        /// </summary>
        public void SetOfflineAttributeValue(IDynamicObject nativeAndDynamicObjectContext, DynamicAttributeId attributeId, object attributeValue)
        {
            var key = new CacheKey(nativeAndDynamicObjectContext.UniqueId, attributeId);

            offlineValues[key] = new OfflineValue(attributeValue);
        }

        #endregion
        #endregion

        #region Offline version of Visual properties and methods

        /// <summary>
        /// Measures the export root rather than always the root assembly, so a skipped single-child
        /// root is measured through its child. An empty BBox is returned when there is no export
        /// root.
        /// </summary>
        public BBox BoundingBox
        {
            get
            {
                var cadDagComponent = RootComponentForExport;

                if (cadDagComponent == null)
                {
                    return new BBox();
                }

                return cadDagComponent.CalculateBoundingBox(false);
            }
        }

        /// <summary>
        /// Identical to BoundingBox except that true is passed to CalculateBoundingBox.
        /// </summary>
        public BBox BoundingBoxGeometryOnly
        {
            get
            {
                var dagComponent = RootComponentForExport;

                if (dagComponent == null)
                {
                    return new BBox();
                }

                return dagComponent.CalculateBoundingBox(true);
            }
        }

        #endregion


        /// <summary>
        /// Falls back to this document when no original document is recorded.
        /// </summary>
        public ICadDocument OriginalCadDocument
        {
            get 
            {
                return originalCadDocument ?? this;
            }
        }

        public IEventBroker EventBroker { get; set; }

        /// <summary>
        /// Events are dropped when no broker is attached.
        /// </summary>
        public void SendBrokeredEvent(BrokeredEventType eventType, System.Collections.IEnumerable data)
        {
            if (EventBroker != null)
            {
                EventBroker.ReceiveEvent(eventType, data);
            }
        }

        public ICadViewOccurrence CreateViewOccurrence(INamedView view, ICadComponentOccurrence parentOccurrence)
        {
            return new CadDocViewOccurrence(this, view, parentOccurrence);
        }

        /// <summary>
        /// Component occurrences are rejected with an exception. Any other result that is not an
        /// ICadDagBase, and no match at all, give null.
        /// </summary>
        public ICadDagBase DagEntityByFingerprint(ICoreFingerprint fingerprint)
        {
            var candidate = FindEntityByFingerprint(fingerprint);
            if (candidate is ICadComponentOccurrence)
            {
                throw new Exception($"Bad occurrence entity: {fingerprint}");
            }
            return candidate as ICadDagBase;
        }

        /// <summary>
        /// The match code from the two-argument overload is discarded.
        /// </summary>
        public ICadEntity FindEntityByFingerprint(ICoreFingerprint fingerprint)
        {
            EFingerprintMatchCodes matchResultValue;
            return FindEntityByFingerprint(fingerprint, out matchResultValue);
        }

        /// <summary>
        /// Faces are routed separately because FindEntityByCoreEntityId throws for the face entity
        /// type.
        /// </summary>
        public IFingerprintable FindFingerprintableByCoreEntityId(CoreEntityId coreId)
        {
            if (coreId.EntityType == EntityType.Face)
            {
                return FindFaceByCoreEntityId(coreId);
            }

            return FindEntityByCoreEntityId(coreId);
        }

        /// <summary>
        /// Face fingerprints go to FaceByFingerprint, and their match code is discarded. Everything
        /// else goes through FindEntityByFingerprint.
        /// </summary>
        public IFingerprintable FindFingerprintableByFingerprint(ICoreFingerprint fingerprint)
        {
            var faceFp = fingerprint as FaceFingerprint;
            if (faceFp != null)
            {
                EFingerprintMatchCodes matchResult;
                return FaceByFingerprint(faceFp, out matchResult);
            }

            return FindEntityByFingerprint(fingerprint);
            
        }

        /// <summary>
        /// An empty OccurrenceBreadcrumb selects the definition-level entity by its id. A non-empty
        /// one is resolved from the root occurrence down the path, and the entity id then picks the
        /// child within the occurrence found. Face and edge ids throw with a message naming their
        /// own lookup, and any type not listed here also throws.
        /// </summary>
        public ICadEntity FindEntityByCoreEntityId(CoreEntityId coreId)
        {
            switch (coreId.EntityType)
            {
                case EntityType.Assembly:
                    return AssemblyById(coreId.EntityId);
                case EntityType.Part:
                    return PartById(coreId.EntityId);
                case EntityType.Instance:
                    return InstanceById(coreId.EntityId);
                case EntityType.GdtAnnotation:
                    if (coreId.OccurrenceBreadcrumb.Count == 0)
                    {
                        return GdtById(coreId.EntityId);
                    }
                    return GdtOccurrenceById(coreId);
                case EntityType.SupplementalGeometry:
                    if (coreId.OccurrenceBreadcrumb.Count == 0)
                    {
                        return SupplementalGeometryById(coreId.EntityId);
                    }
                    return SupplementalGeometryOccurrenceById(coreId);
                case EntityType.OverlayTextBox:
                    if (coreId.OccurrenceBreadcrumb.Count == 0)
                    {
                        return OverlayTextBoxById(coreId.EntityId);
                    }
                    return OverlayTextBoxOccurrenceById(coreId);
                case EntityType.AssemblyOccurrence:
                case EntityType.Occurrence:
                case EntityType.EndPointOccurrence:
                    if (coreId.OccurrenceBreadcrumb.Count == 0)
                    {
                        return OccurrenceById(coreId.EntityId);
                    }
                    // For occurrence types the breadcrumb alone identifies the occurrence, so
                    // EntityId is not used on this path.
                    return RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);

                case EntityType.Body:
                    if (coreId.OccurrenceBreadcrumb.Count == 0)
                    {
                        return BodyById(coreId.EntityId);
                    }
                    return BodyOccurrenceById(coreId);
                case EntityType.View:
                    // With a parent id, the view is searched only on that component, and if the
                    // component exists but lacks the view the result is null. Imported views are
                    // searched only when there is no parent id or the parent component is not
                    // found.
                    if (coreId.HasParentId)
                    {
                        var component = ComponentById(coreId.ParentId);
                        if (component != null)
                        {
                            return component.Views.FirstOrDefault(v => v.Id == coreId.EntityId);
                        }
                    }
                    return ImportedViews.FirstOrDefault(v => v.Id == coreId.EntityId);
                case EntityType.Face:
                    throw new Exception("FindEntityByCoreEntityId:  use FindFaceByCoreEntityId instead");
                case EntityType.Edge:
                    throw new Exception("FindEntityByCoreEntityId: use FindEdgeByCoreEntityId instead");
                default:
                    throw new Exception("FindEntityByCoreEntityId");
            }
        }

        /// <summary>
        /// Null when the breadcrumb does not resolve to an occurrence. Otherwise the occurrence
        /// looks up the supplemental geometry by its definition id.
        /// </summary>
        private ICadEntity SupplementalGeometryOccurrenceById(CoreEntityId coreId)
        {
            var occ = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
            
            return occ?.GetSupplementalGeometryOccurrenceBySupplementalId(coreId.EntityId);
        }

        /// <summary>
        /// Resolves the occurrence by path and asks it for the GD&amp;T occurrence with that
        /// definition id, giving null when the path does not resolve.
        /// </summary>
        private ICadEntity GdtOccurrenceById(CoreEntityId coreId)
        {
            var occ = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
            
            return occ?.GetGdtOccurrenceByGdtId(coreId.EntityId);
        }
        /// <summary>
        /// Same path-then-child pattern, applied to overlay text boxes.
        /// </summary>
        private ICadEntity OverlayTextBoxOccurrenceById(CoreEntityId coreId)
        {
            var occ = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);

            return occ?.GetOverlayTextBoxOccurrenceByOverlayTextBoxId(coreId.EntityId);
        }

        /// <summary>
        /// Same path-then-child pattern, applied to bodies.
        /// </summary>
        private ICadEntity BodyOccurrenceById(CoreEntityId coreId)
        {
            var occ = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
            
            return occ?.GetBodyOccurrenceByBodyId(coreId.EntityId);
        }

        /// <summary>
        /// Throws for any id that is not a face. Without a breadcrumb, the face is looked up on the
        /// part named by ParentId. With a breadcrumb, the part comes from the resolved occurrence's
        /// instance and ParentId is ignored. The result is null when the part or the occurrence
        /// path cannot be resolved.
        /// </summary>
        public ICadFace FindFaceByCoreEntityId(CoreEntityId coreId)
        {
            if (coreId.EntityType != EntityType.Face)
            {
                throw new Exception();
            }

            if (coreId.OccurrenceBreadcrumb.Count == 0)
            {
                return PartById(coreId.ParentId)?.FindFaceByPid(coreId.EntityId);
            }

            var part = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb)?.Instance?.ReferencedPart;
            if (part == null)
            {
                return null;
            }

            return part.FindFaceByPid(coreId.EntityId);
        }

        /// <summary>
        /// Same rules as FindFaceByCoreEntityId, except that the path goes through
        /// OccurrenceByBreadcrumb and the result must be an ICadPartOccurrence; any other
        /// occurrence type gives null.
        /// </summary>
        public EdgeCurve FindEdgeCurveByCoreEntityId(CoreEntityId coreId)
        {
            if (coreId.EntityType != EntityType.Edge)
            {
                throw new Exception($"Attempting FindEdgeByCoreEntityId with incorrect type: {coreId.EntityType}");
            }

            if (coreId.OccurrenceBreadcrumb.Count == 0)
            {
                return PartById(coreId.ParentId)?.FindEdgeByPid(coreId.EntityId);
            }
            var occ = OccurrenceByBreadcrumb(coreId.OccurrenceBreadcrumb);
            var partOcc = occ as ICadPartOccurrence;
            if (partOcc != null)
            {
                return partOcc.ReferencedPart.FindEdgeByPid(coreId.EntityId);
            }

            return null;
        }
        /// <summary>
        /// Without a breadcrumb, returns the Occurrences sequence of the part named by ParentId
        /// directly. With a breadcrumb, returns at most the one occurrence the path resolves to,
        /// with no check that it is a part occurrence. An unknown part or path gives an empty list.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> FindFacePartOccurrencesByCoreEntityId(CoreEntityId coreId)
        {
            if (coreId.EntityType != EntityType.Face)
            {
                throw new Exception($"Attempting FindFacePartOccurrencesByCoreEntityId with incorrect type: {coreId.EntityType}");
            }

            List<ICadComponentOccurrence> foundOccurrences = new List<ICadComponentOccurrence>();

            ICadComponentOccurrence occurrence;
            if (coreId.OccurrenceBreadcrumb.Count == 0)
            {
                var part = PartById(coreId.ParentId);
                if (part != null)
                {
                    return part.Occurrences;
                }

                return foundOccurrences;
            }
            else
            {
                occurrence = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
                if (occurrence != null)
                {
                    foundOccurrences.Add(occurrence);
                }

                return foundOccurrences;
            }
        }
        /// <summary>
        /// Edge counterpart of FindFacePartOccurrencesByCoreEntityId with identical results; only
        /// the entity type check differs.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> FindEdgePartOccurrencesByCoreEntityId(CoreEntityId coreId)
        {
            if (coreId.EntityType != EntityType.Edge)
            {
                throw new Exception($"Attempting FindEdgeByCoreEntityId with incorrect type: {coreId.EntityType}");
            }

            List<ICadComponentOccurrence> foundOccurrences = new List<ICadComponentOccurrence>();

            ICadComponentOccurrence occurrence;
            if (coreId.OccurrenceBreadcrumb.Count == 0)
            {
                var part = PartById(coreId.ParentId);
                if (part != null)
                {
                    return part.Occurrences;
                }

                return foundOccurrences;
            }
            else
            {
                occurrence = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);
                if (occurrence != null)
                {
                    foundOccurrences.Add(occurrence);
                }

                return foundOccurrences;
            }
        }
    }
}
