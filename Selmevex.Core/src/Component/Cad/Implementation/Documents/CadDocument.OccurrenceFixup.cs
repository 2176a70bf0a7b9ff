/*
 * Resolves stored fingerprints back to occurrences in the document's assembly tree, picks a
 * default named view, exposes document, page, annotation, geometry and body collections, and
 * registers freshly imported assemblies and occurrence trees with the document. Importing runs in
 * two passes. AppendAssemblyToProduct walks the instance tree through FixCadAssembly and registers
 * each instance, part and assembly with the document once. AppendOccurrencesToProduct then walks
 * the occurrence tree through FixOccurrence and FixChildOccurrences, rebinding each occurrence's
 * Instance and DagComponent to the entities found by Id in allInstances, allParts and
 * allAssemblies. Because those results are dereferenced straight away, the assembly pass is
 * expected to run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.Serialization.Advanced;
using Selmevex.Core.Component.Cad.Implementation.CommandManagement;
using Selmevex.Core.Component.Cad.Implementation.Documents.Serialization;
using Selmevex.Core.Component.Cad.Interfaces.Commands;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.Serialization;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Caching;
using Selmevex.Core.Framework.Collections;
using Selmevex.Core.Framework.Versioning;
using Selmevex.Core.Framework.Xml.Serialization;
using CoreCad.Implementation;
using Selmevex.Core.Framework.Interfaces.Utility;
using Selmevex.Core.Framework.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.Labels;
using Selmevex.Core.Framework.Interfaces.Utility.Caching;
using Selmevex.Core.FEM.Interfaces.Documents.FemModel;
using Selmevex.Core.Component.Cad.Implementation.FastEntity;
using Selmevex.Core.Interfaces.Xml;
using Selmevex.Core.Framework.Interfaces.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public partial class CadDocument : 
        MarshalByRefObject,
        ICadDocument, 
        IHideableEntityProvider,
        IFastEntityProvider,
        IXmlSerializable
    {
        /// <summary>
        /// The root fingerprint returns RootOccurrence directly; any other fingerprint is cast to
        /// OccurrenceFingerprint and resolved by path first. If that fails or matches only loosely,
        /// a fallback searches by the last path step's component and OriginalTransform. outCode
        /// stays GOOD whenever some occurrence is returned, even from the fallback or a loose path,
        /// and becomes NOT_FOUND only when the result is null.
        /// </summary>
        private ICadComponentOccurrence FindOccurrenceByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode)
        {
            outCode = EFingerprintMatchCodes.GOOD;
            if (fingerprint.IsRoot)
            {
                return this.RootOccurrence;
            }
            OccurrenceFingerprint occurrenceFingerprint = (OccurrenceFingerprint)fingerprint;
            IList<InstanceFingerprint> cadPath = occurrenceFingerprint.Path;
            bool isGoodMatch;
            var foundOccur = FindOccurrenceByPath(cadPath, out isGoodMatch);
            // Entered when the path found nothing, or found an occurrence through at least one
            // non-GOOD step.
            if (!(foundOccur != null && isGoodMatch)) // Perfect path match
            {
                //Check for close match.
                if (occurrenceFingerprint.OriginalTransform != null && cadPath.Count > 0)
                {
                    //The node may have moved over during import.
                    ICoreFingerprint lastInstanceRefPart = cadPath[cadPath.Count - 1].ComponentFingerprint;
                    // If the last fingerprint is neither a part nor an assembly fingerprint, d
                    // stays null and isPart is false, so the search below scans assembly
                    // occurrences.
                    EFingerprintMatchCodes m = EFingerprintMatchCodes.GOOD;
                    ICadDagComponent d = null;

                    bool isPart = (lastInstanceRefPart is PartFingerprint);
                    if (isPart)
                    {
                        d = FindPartByFingerprint(lastInstanceRefPart, out m);
                    }
                    else if (lastInstanceRefPart is AssemblyFingerprint)
                    {
                        d = FindAssemblyByFingerprint(lastInstanceRefPart, out m);
                    }

                    // A component found only through a non-GOOD match is dropped, so the search
                    // widens to every occurrence of that kind instead of trusting the weak match.
                    if (d != null && m != EFingerprintMatchCodes.GOOD)
                    {
                        d = null;
                    }
                    var t = occurrenceFingerprint.OriginalTransform;
                    ICadComponentOccurrence foundNewOnrRef = null;
                    if (d != null)
                    {
                        // Takes the first occurrence of that component whose fully resolved
                        // transform Equals the transform stored in the fingerprint.
                        foundNewOnrRef = this.GetOccurrencesForEntity(d.Id).FirstOrDefault(o => t.Equals(o.GetFullyResolvedTransform()));
                    }
                    else
                    {
                        // Without a component, every part occurrence (or every assembly
                        // occurrence) in the document is a candidate, and the first transform
                        // match wins.
                        var occurrences = ((isPart) ? (IEnumerable<ICadComponentOccurrence>)Occurrences.OfType<ICadPartOccurrence>() : Occurrences.OfType<ICadAssemblyOccurrence>());
                        foundNewOnrRef = occurrences.FirstOrDefault(o => t.Equals(o.GetFullyResolvedTransform()));
                    }
                    if (foundNewOnrRef != null)
                    {
                        // A loose path hit is replaced only when the transform candidate's
                        // component name equals the target name of the last fingerprint. With no
                        // path hit, the candidate is taken as is.
                        if (foundOccur != null)
                        {
                            //Only use the new one if the path names match
                            if (foundNewOnrRef.DagComponent.Name == lastInstanceRefPart.GetTargetName())
                            {
                                foundOccur = foundNewOnrRef;
                            }
                        }
                        else
                        {
                            foundOccur = foundNewOnrRef;
                        }
                    }
                }
            }
            if (foundOccur == null) 
            {
                outCode = EFingerprintMatchCodes.NOT_FOUND;
            }

            return foundOccur;
        }

        /// <summary>
        /// Builds a breadcrumb of ids starting at the root assembly, then adds each step's instance
        /// id followed by its referenced entity id. For example, two steps give [root, i1, e1, i2,
        /// e2]. An instance that can't be found stops the walk and returns null with isGoodMatch
        /// false. A non-GOOD step still continues but clears isGoodMatch. An empty path leaves only
        /// the root id.
        /// </summary>
        public ICadComponentOccurrence FindOccurrenceByPath(IEnumerable<InstanceFingerprint> occurrencePath, out bool isGoodMatch)
        {
            CadDocBreadCrumbPath pathIntoDoc = new CadDocBreadCrumbPath();
            pathIntoDoc.AddId(RootAssembly.Id);

            bool foundMatch = true;
            isGoodMatch = true;

            foreach (InstanceFingerprint instanceFingerprint in occurrencePath)
            {
                EFingerprintMatchCodes matchCode;
                var instance = FindInstanceByFingerprint(instanceFingerprint, out matchCode);
                if (instance == null)
                {
                    foundMatch = false;
                    isGoodMatch = false;
                    break;
                }
                else if (matchCode != EFingerprintMatchCodes.GOOD)
                {
                    isGoodMatch = false;
                }
                pathIntoDoc.AddId(instance.Id);
                pathIntoDoc.AddId(instance.ReferencedEntity.Id);
            }
            
            ICadComponentOccurrence foundOccurrence = null;
            if (foundMatch)
            {
                // The breadcrumb is resolved against the occurrence tree, not the assembly tree it
                // was built from.
                foundOccurrence = rootOccurrence.FindByPath(pathIntoDoc.Path);
            }

            return foundOccurrence;
        }

        public void AutoAssignDefaultView()
        {
            AssignDefaultView(ImportedTopLevelViews.ToList());
        }
        
        /// <summary>
        /// Leaves the views untouched when the list is empty or any view is already default.
        /// Otherwise it flags one view: the first whose name contains "default", else "isometric",
        /// else the first whose name is not exactly "unassigned items". For example, "Front" and
        /// "ISO Isometric" pick the second. If every name is "unassigned items", none is flagged.
        /// </summary>
        public void AssignDefaultView(List<INamedView> views)
        {
            if (views.Count == 0)
            {
                return;
            }

            if (views.Any(i => i.IsDefault))
            {
                // Already has a default, do nothing.
                return;
            }

            // Names are lowercased once here, so all three tests below ignore case.
            var namedViewAndStringPair = views.Select(v => new {name = v.PublishedName.ToLower(), view= v}).ToArray();

            // Find a possible default view.
            var possDefView = namedViewAndStringPair.FirstOrDefault((i=> i.name.Contains("default")));
            if (possDefView == null)
            {
                possDefView = namedViewAndStringPair.FirstOrDefault(i => i.name.Contains("isometric"));
            }
            if(possDefView == null)
            {
                possDefView = namedViewAndStringPair.FirstOrDefault(i => i.name != "unassigned items");
            }

            if (possDefView != null)
            {
                possDefView.view.IsDefault = true;
            }
        }

        #region ICadDocument Members

        public void AddDocument(ICadDocDocument document)
        {
            documents.Add(document);
            // The DocumentImported broadcast is sent after the document is in the collection, with
            // no payload.
            SendBrokeredEvent(Framework.Interfaces.Applications.BrokeredEventType.DocumentImported, null);
        }

        public ICadDocDocument GetDocument(int entityId)
        {
            return documents.FindByPrimaryId(entityId);
        }

        public ICadDocDocumentPage GetDocumentPage(int id)
        {
            return DocumentPages.FirstOrDefault(p => p.Id == id);
        }

        public IEnumerable<ICadDocDocument> Documents
        {
            get { return documents; }
        }

        public IEnumerable<ICadDocDocument> DocumentsNotDeleted
        {
            get { return Documents; }
        }

        public IEnumerable<ICadDocDocumentPage> DocumentPages
        {
            // Pages are flattened across documents in document order, including deleted pages.
            get { return this.Documents.SelectMany(d => d.Pages); }
        }

        public IEnumerable<ICadDocDocumentPage> DocumentPagesNotDeleted
        {
            // Deleted pages are filtered out after flattening the documents' pages.
            get { return this.DocumentsNotDeleted.SelectMany(d => d.Pages).Where(p => !p.IsDeleted); }
        }

        public int DocumentCount
        {
            get { return documents.Count; }
        }

        #endregion ICadDocument Members

        /// <summary>
        /// Each child of the assembly occurrence gets this document as owner, and its Instance is
        /// replaced by the document's instance with the same Id. Its DagComponent becomes the
        /// registered part or assembly, and the occurrence is registered. Assembly children
        /// recurse; other children go straight to child-node fixing. Finally the assembly's own
        /// child nodes are fixed.
        /// </summary>
        private void FixOccurrence(ICadAssemblyOccurrence assemblyOccurrence)
        {
            foreach (ICadComponentOccurrence occur in assemblyOccurrence.Nodes)
            {
                occur.OwnerCadDoc = this;
                occur.Instance = allInstances.FindByPrimaryId(occur.Instance.Id);
                    // Instance is replaced first, so the part-or-assembly choice reads
                    // ReferencedAssembly from the registered instance. A null ReferencedAssembly
                    // selects the part lookup.
                    occur.DagComponent = 
                        occur.Instance.ReferencedAssembly == null
                            ? (ICadDagComponent)allParts.FindByPrimaryId(occur.Instance.ReferencedPart.Id)
                            : allAssemblies.FindByPrimaryId(occur.Instance.ReferencedAssembly.Id);
                    occur.DagComponent.OwnerCadDoc = this;
                    AddOccurrence(occur);
                var assemFixed = occur as ICadAssemblyOccurrence;
                if (assemFixed != null)
                {
                    FixOccurrence(assemFixed);
                }
                else
                {
                    FixChildOccurrences(occur);
                }
            }
            FixChildOccurrences(assemblyOccurrence);
        }

        /// <summary>
        /// Displayable child entities take the occurrence's DagComponent as owner, so FixOccurrence
        /// rebinds DagComponent before calling this. Each child is registered before it fixes its
        /// own references against this document.
        /// </summary>
        private void FixChildOccurrences(ICadComponentOccurrence occurrence)
        {
            foreach (ICadChildOccurrence childOccur in occurrence.ChildNodes)
            {
                ICadDisplayableChild displayableChild = childOccur.ReferencedEntity as ICadDisplayableChild;
                if (displayableChild != null)
                {
                    displayableChild.OwnerComponent = occurrence.DagComponent;	
                }
                AddOccurrence(childOccur);
                childOccur.FixYourReferences(this);
            }
        }

        /// <summary>
        /// The fast name index is cleared before the root is replaced. createdRootOccurrence is
        /// read before the assignment, so RootOccurrenceCreated fires only when there was no root
        /// before. An argument that isn't a CadDocAssemblyOccurrence turns into null through the
        /// as-cast, and then nothing is registered and no event fires.
        /// </summary>
        public void AppendOccurrencesToProduct(ICadAssemblyOccurrence rootAssemblyOccurrence)
        {
            ClearFastNameIndex();
            bool createdRootOccurrence = (this.rootOccurrence == null);
            this.rootOccurrence = rootAssemblyOccurrence as CadDocAssemblyOccurrence;
            if (this.rootOccurrence != null)
            {
                rootOccurrence.OwnerCadDoc = this;
                AddOccurrence(rootOccurrence);
                FixOccurrence(rootOccurrence);
                if (createdRootOccurrence)
                {
                    // Copying the event to a local before the null check keeps a handler removed
                    // between check and call from causing a null invoke.
                    var evt = RootOccurrenceCreated;
                    if (evt != null)
                    {
                        evt(this, new EventArgs());
                    }
                }

            }
        }

        public int AllocateNewId()
        {
            return cadDocIdGenerator.MakeNewId();
        }

        public IEnumerable<ICadGdtAnnotation> GdtAnnotations
        {
            get { return Components.SelectMany(c => c.GdtAnnotations); }
        }

        public IEnumerable<ICadGdtAnnotation> GdtAnnotationsNotDeleted
        {
            get { return ComponentsNotDeleted.SelectMany(c => c.GdtAnnotationsNotDeleted); }
        }

        public IEnumerable<ICadSupplementalGeometry> SupplementalGeometry
        {
            // The result selector returns each geometry item unchanged, so this flattens the
            // components' supplemental geometry.
            get { return Components.SelectMany(c => c.SupplementalGeometry, (c,s)=> s); }
        }
        public IEnumerable<ICadSupplementalGeometry> SupplementalGeometryNotDeleted
        {
            // Components are filtered for deletion first, then their deleted geometry is dropped.
            get { return ComponentsNotDeleted.SelectMany(c => c.SupplementalGeometry, (c, s) => new { c, s}).Where(a=> !a.s.IsDeleted).Select(a=> a.s); }
        }

        public IEnumerable<ICadBody> Bodies
        {
            get { return Parts.SelectMany(p => p.Bodies, (p, b) => b); }
        }

        /// <summary>
        /// The id generator is given highestAllocatedId before anything is registered. The
        /// assembly's GDT annotations and supplemental geometry are then owned by it. The first
        /// appended assembly becomes the root. Later ones have their instances merged into the
        /// existing root as both current and original instances, while the appended assembly itself
        /// is not registered. Either way, FixCadAssembly then walks its instances.
        /// </summary>
        public void AppendAssemblyToProduct(ICadAssembly cadAssembly, int highestAllocatedId)
        {
            cadDocIdGenerator.SetHighestAllocatedId(highestAllocatedId);
            var displayableChildren = new List<ICadDisplayableChild>(cadAssembly.GdtAnnotations.Cast<ICadDisplayableChild>());
            displayableChildren.AddRange(cadAssembly.SupplementalGeometry);

            foreach (ICadDisplayableChild child in displayableChildren)
            {
                child.OwnerComponent = cadAssembly;
            }

            if (rootDagAssembly == null)
            {
                cadAssembly.OwnerCadDoc = this;
                AddAssembly(cadAssembly);
                // Direct cast: an assembly of another type throws here.
                rootDagAssembly = (CadDocAssembly)cadAssembly;
            }
            else
            {
                foreach (var instance in cadAssembly.Instances)
                {
                    rootDagAssembly.AddInstance(instance);
                    rootDagAssembly.AddOriginalInstance(instance);
                }
            }
            FixCadAssembly(cadAssembly);
        }

        /// <summary>
        /// Depth-first registration: each instance is owned by this document and added. A
        /// referenced assembly or part is processed only if its Id isn't registered yet, so a
        /// component reached through several instances is fixed once. A sub-assembly's annotations
        /// and geometry are owned before it recurses.
        /// </summary>
        private void FixCadAssembly(ICadAssembly cadAssembly)
        {
            foreach (ICadInstance instance in cadAssembly.Instances)
            {
                instance.OwnerCadDoc = this;
                AddInstance(instance);
                
                var subAssembly = instance.ReferencedAssembly;
                if (subAssembly != null)
                {
                    if (!allAssemblies.ContainsId(subAssembly.Id))
                    {
                        var displayableChildren = new List<ICadDisplayableChild>(subAssembly.GdtAnnotations.Cast<ICadDisplayableChild>());
                        displayableChildren.AddRange(subAssembly.SupplementalGeometry);
                        foreach (ICadDisplayableChild child in displayableChildren)
                        {
                            child.OwnerComponent = subAssembly;
                        }

                        subAssembly.OwnerCadDoc = this;
                        AddAssembly(subAssembly);
                        FixCadAssembly(subAssembly);
                    }
                    // An instance that references an assembly is not checked for a part.
                    continue;
                }

                var part = instance.ReferencedPart;
                if (part != null)
                {
                    if (!allParts.ContainsId(part.Id))
                    {
                        IEnumerable<ICadFace> faces;
                        try
                        {
                            faces = part.GetFaces();
                        }
                        catch
                        {
                            // Any failure from GetFaces is treated as a part with no faces, so the
                            // part is still registered.
                            faces = new ICadFace[0];
                        }

                        foreach (ICadFace face in faces)
                        {
                            // Faces, annotations and supplemental geometry are pointed at the part
                            // before it is added to the document.
                            face.OwnerPart = part;
                        }

                        var displayableChildren = new List<ICadDisplayableChild>(part.GdtAnnotations.Cast<ICadDisplayableChild>());
                        displayableChildren.AddRange(part.SupplementalGeometry);
                        foreach (ICadDisplayableChild child in displayableChildren)
                        {
                            child.OwnerComponent = part;
                        }
                        AddPart(part);
                        part.OwnerCadDoc = this;
                    }
                    continue;
                }
            }
        }

        #region ICadProduct Members

        public ICadAssemblyOccurrence RootOccurrence
        {
            get { return rootOccurrence; }
        }

        public ICadAssembly RootAssembly
        {
            get
            {
                return rootDagAssembly;
            }
            set
            {
                // Setting the root casts to CadDocAssembly and forces the root name. An empty
                // PublishedName is then filled from RootAssemblyPublishedName.
                rootDagAssembly = (CadDocAssembly)value;
                rootDagAssembly.ForceSetNameToBeRoot();
                if (String.IsNullOrEmpty(RootAssembly.PublishedName))
                {
                    RootAssembly.PublishedName = RootAssemblyPublishedName;
                }
            }
        }
        #endregion ICadProduct Members
    }
}
