/*
 * Holds the content that belongs to a CAD part or sub-assembly definition: GD&T annotations,
 * supplemental geometry, generated section caps, overlay text boxes and named views. Supplemental
 * geometry is split into ordinary items and generated section caps. Each kind lives in its own
 * lazily created collection, which stays null until first use. Every add or remove checks the
 * owner, registers or unregisters the item with the owning document's product, and drops that
 * collection's geometric-signature index cache so the next lookup rebuilds it. Use counts and
 * deletion filtering come from the product's occurrences of this entity's Id. ReadXml and WriteXml
 * move these collections as child elements around subclass data supplied through OnReadXml,
 * OnWriteXml, ReadPrimitives and WritePrimitives.
 */
using Selmevex.Core.Framework.Documents.Imposed;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Xml;


namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Instances of this abstract class are typically held in a CadComponent instance which is its childnode in a ProductTreeNode tree.
    /// The CadComponent class contains the pose information, visibility control, attribute values, etc.
    /// </summary>
    [Serializable]
    public abstract class CadDocDagComponent : CadDocDagBase, ICadDagComponent
    {
        /// <summary>
        /// Every item collection below stays null until the first item is added or read, so code
        /// using these fields must treat null as empty; the public properties do this by returning
        /// new empty arrays.
        /// </summary>
        private OrderedFingerprintedCollection<ICadGdtAnnotation> gdtAnnotations;
        /// <summary>
        /// Lazy cache mapping each annotation to its rank among annotations sharing the same
        /// geometric signature; every change to gdtAnnotations sets it to null and
        /// GetIndexOfGeometricSignature rebuilds it on demand.
        /// </summary>
        private Dictionary<ICadDisplayableChild, int> gdtAnnotationsGeometricSignatureIndexes;
        private OrderedFingerprintedCollection<ICadSupplementalGeometry> supplementalGeometry;
        /// <summary>
        /// Generated section caps are kept apart from ordinary supplemental geometry; the item's
        /// IsGeneratedCap flag decides which collection add, remove, index and fingerprint lookups
        /// use.
        /// </summary>
        private OrderedFingerprintedCollection<ICadSupplementalGeometry> generatedSectionCaps;
        private Dictionary<ICadDisplayableChild, int> supplementalGeometryGeometricSignatureIndexes;
        private Dictionary<ICadDisplayableChild, int> generatedSectionCapsGeometricSignatureIndexes;
        private OrderedFingerprintedCollection<ICadOverlayTextBox> overlayTextBoxes;
        private Dictionary<ICadDisplayableChild, int> overlayTextBoxesGeometricSignatureIndexes;
        /// <summary>
        /// Views are indexed both by name and by ViewId; AddView makes names unique through
        /// FixupImportedViewName before insertion.
        /// </summary>
        private MultiIndexDictionary<string, ViewId, INamedView> views;
        /// <summary>
        /// Per base view name, the next numeric suffix that FixupImportedViewName gives to a
        /// duplicate.
        /// </summary>
        private Dictionary<string, int> nameUseCounts;
        /// <summary>
        /// Null until the first trail is added; SourceCadIdTrails exposes it read-only.
        /// </summary>
        protected List<SourceCadIdTrail> sourceCadIdTrails;


        /// <summary>
        /// This property should always return the number of polygons in the entire DAG.
        /// If NumberOfPolygons == 0 then this is a (sub)assembly, else this is a component (part).
        /// Each Subclass must implement this property.
        /// </summary>
        public abstract int NumberOfPolygons { get; }

        /// <summary>
        /// Called by WriteXml after the Layer attribute and before attribute values, and only
        /// outside a fingerprint-only pass, so subclass output lands inside this component's
        /// element.
        /// </summary>
        protected abstract void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog,
            Dictionary<DynamicAttributeId, int> idToIndexMap);

        /// <summary>
        /// Name of the element WriteXml opens and ReadXml watches for to know where this
        /// component's content ends.
        /// </summary>
        protected abstract string XmlElementName { get;  }
        /// <summary>
        /// Called by ReadXml after the base data and Layer are read, while the reader may still sit
        /// on an attribute, and before the child element loop.
        /// </summary>
        protected abstract void OnReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds);

        /// <summary>
        /// Each subclass must implement this method.
        /// </summary>
        /// <param name="boundingBox"></param>
        /// <param name="transform"></param>
        /// <param name="geometryOnly"></param>
        public abstract void AddToBoundingBox(BBox boundingBox, Matrix4x4 transform, bool geometryOnly);

        /// <summary>
        /// Passes the owner document and optional id straight to the base; all item collections
        /// start null.
        /// </summary>
        internal CadDocDagComponent(ICadDocument ownerDocument, int? id = null)
            : base(ownerDocument, id)
        {
        }

        /// <summary>
        /// Keeps at most ten trails. The first call creates the list, and once it holds ten entries
        /// further trails are dropped without notice; order of addition is preserved.
        /// </summary>
        public void AddSourceCadIdTrail(SourceCadIdTrail trail)
        {
            if (sourceCadIdTrails == null)
            {
                sourceCadIdTrails = new List<SourceCadIdTrail>() { trail };
            }
            else if (sourceCadIdTrails.Count < 10)
            {
                sourceCadIdTrails.Add(trail);
            }
        }

        public IList<SourceCadIdTrail> SourceCadIdTrails
        {
            get
            {
                // Returns null rather than an empty list when no trail was ever added, so callers
                // must check for null; otherwise a read-only wrapper over the live list.
                return sourceCadIdTrails == null ? null : sourceCadIdTrails.AsReadOnly();
            }
        }

        /// <summary>
        /// The action that created the component, which is its ActionId.
        /// </summary>
        public int SourceActionId => ActionId;

        /// <summary>
        /// Replaces each non-null collection with fresh deep copies owned by this component,
        /// registers each copy with the product, and clears the signature caches because their keys
        /// are the old objects. With copyAll false only GD&amp;T annotations are filtered, dropping
        /// those with IsAnnotation3D set; supplemental geometry, caps, text boxes and views are
        /// copied in full.
        /// </summary>
        protected void DeepCopyContainedEntities(bool keepOriginalSupplementalGeometryIds, Boolean copyAll)
        {
            if (gdtAnnotations != null)
            {

                ICadGdtAnnotation[] gdtArray;
                if (copyAll)
                {
                    gdtArray = gdtAnnotations.Select(gdt => gdt.DeepCopy(this)).ToArray();
                }
                else
                {
                    // Example: annotations [2D a, 3D b, 2D c] copy as [a', c'] when copyAll is
                    // false.
                    gdtArray = gdtAnnotations.Where(gdt => gdt.IsAnnotation3D == false).Select(gdt => gdt.DeepCopy(this)).ToArray();
                }
                // The copies are materialized into an array before the field is replaced, since
                // the LINQ query still reads the old collection.
                gdtAnnotations = new OrderedFingerprintedCollection<ICadGdtAnnotation>();
                foreach (ICadGdtAnnotation gdtAnnotation in gdtArray)
                {
                    // Each copy is registered with the product and then added locally, without the
                    // CheckForUniqueId call that AddGdt makes.
                    OwnerCadDoc.GetProduct().AddGdt(gdtAnnotation);
                    gdtAnnotations.Add(gdtAnnotation);
                }
                gdtAnnotationsGeometricSignatureIndexes = null;
            }
            if (supplementalGeometry != null)
            {
                // keepOriginalSupplementalGeometryIds is passed through to each item's DeepCopy;
                // the generated caps below use the same flag.
                ICadSupplementalGeometry[] suppArray = supplementalGeometry.Select(sup => sup.DeepCopy(this, keepOriginalSupplementalGeometryIds)).ToArray();
                supplementalGeometry = new OrderedFingerprintedCollection<ICadSupplementalGeometry>();
                foreach (ICadSupplementalGeometry suppG in suppArray)
                {
                    OwnerCadDoc.GetProduct().AddSupplementalGeometry(suppG);
                    supplementalGeometry.Add(suppG);
                }
                supplementalGeometryGeometricSignatureIndexes = null;
            }
            if (generatedSectionCaps != null)
            {
                ICadSupplementalGeometry[] suppArray = generatedSectionCaps.Select(sup => sup.DeepCopy(this, keepOriginalSupplementalGeometryIds)).ToArray();
                generatedSectionCaps = new OrderedFingerprintedCollection<ICadSupplementalGeometry>();
                foreach (ICadSupplementalGeometry genSc in suppArray)
                {
                    OwnerCadDoc.GetProduct().AddSupplementalGeometry(genSc);
                    generatedSectionCaps.Add(genSc);
                }
                generatedSectionCapsGeometricSignatureIndexes = null;
            }
            if (overlayTextBoxes != null)
            {
                // The cast requires every stored text box to be a CadDocOverlayTextBox; any other
                // implementation throws InvalidCastException here.
                ICadOverlayTextBox[] boxArray = overlayTextBoxes.Select(box => ((CadDocOverlayTextBox)box).DeepCopy(this)).ToArray();
                overlayTextBoxes = new OrderedFingerprintedCollection<ICadOverlayTextBox>();
                foreach (ICadOverlayTextBox box in boxArray)
                {
                    OwnerCadDoc.GetProduct().AddOverlayTextBox(box);
                    overlayTextBoxes.Add(box);
                }
                overlayTextBoxesGeometricSignatureIndexes = null;
            }
            if (views != null)
            {
                // Views are copied in Id order and added straight to the new dictionary, bypassing
                // FixupImportedViewName and nameUseCounts, so the copies keep the originals'
                // names; they are not registered with the product.
                INamedView[] views_copy = views.Values.OrderBy(v => v.Id).Select(view => view.DeepCopy(OwnerCadDoc, this)).ToArray();
                views = new MultiIndexDictionary<string, ViewId, INamedView>(views.Count);
                foreach (INamedView view in views_copy)
                {
                    views.Add(view.Name, view.ViewId, view);
                }
            }
        }

        /// <summary>
        /// Returns the entity's zero-based rank among entities in the collection that share its
        /// geometric signature, in collection order, or -1 when the entity is not in the
        /// collection. The cache is built on first use and written back into the caller's field
        /// through the ref parameter. Example: signatures A, B, A, A give ranks 0, 0, 1, 2, so the
        /// fourth entity returns 2.
        /// </summary>
        private int GetIndexOfGeometricSignature<T>(OrderedFingerprintedCollection<T> entityCollection, ref Dictionary<ICadDisplayableChild, int> indexCollection, ICadDisplayableChild entity)
            where T : ICadDisplayableChild
        {
            int index;
            if (indexCollection == null)
            {
                // Capacities are sized to the collection count; the per-signature counter
                // dictionary is only needed while building and is discarded afterwards.
                indexCollection = new Dictionary<ICadDisplayableChild, int>(entityCollection.Count);
                Dictionary<CadGeometricSignature, int> countBySignature = new Dictionary<CadGeometricSignature, int>(entityCollection.Count);
                for (int i = 0; i < entityCollection.Count; i++)
                {
                    T entityFromCollection = entityCollection[i];
                    CadGeometricSignature signature = entityFromCollection.GeometricSignature;
                    // The first sighting of a signature starts its count at 0; each later sighting
                    // increments it before the rank is recorded.
                    if (!countBySignature.ContainsKey(signature))
                    {
                        countBySignature.Add(signature, 0);
                    }
                    else
                    {
                        countBySignature[signature]++;
                    }
                    indexCollection.Add(entityFromCollection, countBySignature[signature]);
                }
            }
            if (!indexCollection.TryGetValue(entity, out index))
            {
                index = -1;
            }
            return index;
        }

        /// <summary>
        /// Dispatches by runtime type to the matching collection and cache; supplemental geometry
        /// goes to the caps or ordinary collection by IsGeneratedCap. Any other displayable child
        /// type throws.
        /// </summary>
        public int FindIndexOfGeometricSignature(ICadDisplayableChild entity)
        {
            if (entity is ICadGdtAnnotation)
            {
                return this.GetIndexOfGeometricSignature(gdtAnnotations, ref gdtAnnotationsGeometricSignatureIndexes, entity);
            }
            var asSg = entity as ICadSupplementalGeometry;
            if (asSg != null)
            {
                if (asSg.IsGeneratedCap)
                {
                    return this.GetIndexOfGeometricSignature(generatedSectionCaps, ref generatedSectionCapsGeometricSignatureIndexes, asSg);
                }
                return this.GetIndexOfGeometricSignature(supplementalGeometry, ref supplementalGeometryGeometricSignatureIndexes, asSg);
            }
            if (entity is ICadOverlayTextBox)
            {
                return this.GetIndexOfGeometricSignature(overlayTextBoxes, ref overlayTextBoxesGeometricSignatureIndexes, entity);
            }

            throw new Exception("Not implemented");

        }

        /// <summary>
        /// Returns the number of times this part or sub-assembly is used in the Assembly Tree.
        /// </summary>
        public int UseCount
        {
            get
            {
                // Asks the product on every read; nothing is cached here, unlike
                // PostDeleteUseCount.
                return OwnerCadDoc.GetProduct().GetOccurrenceCountForEntity(Id);
            }
        }

        /// <summary>
        /// Returns the occurrences of this part or sub-assembly in the Assembly Tree.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> Occurrences
        {
            get
            {
                return OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id);
            }
        }

        public string Layer { get; set; }

        /// <summary>
        /// -1 marks the cached count as invalid; any value from 0 up is a computed count.
        /// </summary>
        private int postDeleteUseCount = -1;
        /// <summary>
        /// Counts occurrences whose IsDeleted is false and caches the result. The cache is not
        /// refreshed when occurrences change, so InvalidatePostDeleteUseCount must be called after
        /// deletions are applied or undone. With no occurrences the result is 0.
        /// </summary>
        public int PostDeleteUseCount
        {
            get
            {
                if (postDeleteUseCount != -1)
                {
                    return postDeleteUseCount;
                }
                // Set to 0 before counting, so once computed the field is never -1 again until
                // invalidated.
                postDeleteUseCount = 0;
                foreach (ICadComponentOccurrence occurrence in Occurrences)
                {
                    if (!occurrence.IsDeleted)
                    {
                        postDeleteUseCount++;
                    }
                }
                return postDeleteUseCount;
            }
        }

        /// <summary>
        /// Resets the sentinel so the next PostDeleteUseCount read recounts the occurrences.
        /// </summary>
        public void InvalidatePostDeleteUseCount()
        {
            postDeleteUseCount = -1;
        }


        /// <summary>
        /// A sub-assembly can ONLY have components as child-nodes.
        /// Other information in sub-assemblies are not supported.
        /// This means that sub-assemblies cannot have GD&T's attached to them in any reasonable manner.
        /// </summary>
        public IEnumerable<ICadGdtAnnotation> GdtAnnotations
        {
            get
            {
                if (gdtAnnotations == null)
                {
                    // Returns a new empty array when nothing was added; otherwise the live
                    // collection object itself, so later additions and removals show through the
                    // returned reference.
                    return new ICadGdtAnnotation[0];
                }
                return gdtAnnotations;
            }
        }

        public IEnumerable<ICadOverlayTextBox> OverlayTextBoxes
        {
            get
            {
                if (overlayTextBoxes == null)
                {
                    return new ICadOverlayTextBox[0];
                }
                return overlayTextBoxes;
            }
        }

        public IEnumerable<ICadSupplementalGeometry> SupplementalGeometry
        {
            get
            {
                // Ordinary geometry always comes before generated caps; when both exist the result
                // is a deferred Concat over the live collections.
                if (supplementalGeometry == null && generatedSectionCaps == null)
                {
                    return new ICadSupplementalGeometry[0];
                }
                if (supplementalGeometry != null && generatedSectionCaps == null)
                {
                    return supplementalGeometry;
                }
                if (supplementalGeometry == null && generatedSectionCaps != null)
                {
                    return generatedSectionCaps;
                }
                return supplementalGeometry.Concat(generatedSectionCaps);
            }
        }

        public int SupplementalGeometryCount
        {
            get
            {
                // Sums both collections, treating a null collection as zero items.
                int count = 0;
                if (supplementalGeometry != null)
                {
                    count += supplementalGeometry.Count;
                }
                if (generatedSectionCaps != null)
                {
                    count += generatedSectionCaps.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// Without a root occurrence the product tree is not consulted and deleted items are
        /// returned too. Otherwise items are filtered by their own IsDeleted, but only when at
        /// least one occurrence of this entity is not deleted; if every occurrence is deleted, or
        /// the product reports none, the result is empty.
        /// </summary>
        public IEnumerable<ICadSupplementalGeometry> SupplementalGeometryNotDeleted
        {
            get
            {
                if (supplementalGeometry == null && generatedSectionCaps == null)
                {
                    return new ICadSupplementalGeometry[0];
                }
                if (OwnerCadDoc.GetProduct().RootOccurrence == null)
                {
                    return SupplementalGeometry;
                }
                List<ICadSupplementalGeometry> notDeletteds = new List<ICadSupplementalGeometry>();
                // Starts true so that an entity with zero occurrences is treated as wholly
                // deleted.
                bool everyOccuranceIsDeleted = true;
                foreach (ICadComponentOccurrence occurrence in OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id))
                {
                    if (!occurrence.IsDeleted)
                    {
                        everyOccuranceIsDeleted = false;
                    }
                }
                if (!everyOccuranceIsDeleted)
                {
                    foreach (ICadSupplementalGeometry suppGeometry in SupplementalGeometry)
                    {
                        if (!suppGeometry.IsDeleted)
                        {
                            notDeletteds.Add(suppGeometry);
                        }
                    }
                }
                return notDeletteds;
            }
        }

        public ICadSupplementalGeometry[] SupplementalGeometryNotDeletedAsArray
        {
            get
            {
                return SupplementalGeometryNotDeleted.ToArray();
            }
        }

        public ICadGdtAnnotation[] GdtAnnotationsNotDeletedAsArray
        {
            get
            {
                return GdtAnnotationsNotDeleted.ToArray();
            }
        }

        /// <summary>
        /// Same rules as SupplementalGeometryNotDeleted: all annotations when there is no root
        /// occurrence, none when no occurrence survives, otherwise only those whose IsDeleted is
        /// false, as a new list.
        /// </summary>
        public IEnumerable<ICadGdtAnnotation> GdtAnnotationsNotDeleted
        {
            get
            {
                if (gdtAnnotations == null)
                {
                    return new ICadGdtAnnotation[0];
                }
                if (OwnerCadDoc.GetProduct().RootOccurrence == null)
                {
                    return gdtAnnotations;
                }
                List<ICadGdtAnnotation> notDeletteds = new List<ICadGdtAnnotation>();
                bool everyOccuranceIsDeleted = true;
                foreach (ICadComponentOccurrence occurrence in OwnerCadDoc.GetProduct().GetOccurrencesForEntity(Id))
                {
                    if (!occurrence.IsDeleted)
                    {
                        everyOccuranceIsDeleted = false;
                    }
                }
                if (!everyOccuranceIsDeleted)
                {
                    foreach (ICadGdtAnnotation gdt in gdtAnnotations)
                    {
                        if (!gdt.IsDeleted)
                        {
                            notDeletteds.Add(gdt);
                        }
                    }
                }
                return notDeletteds;
            }
        }

        /// <summary>
        /// Find the GD&T with the specified id.
        /// Returns null if no GD&T was found.
        /// </summary>
        /// <param name="gdtId"></param>
        /// <returns></returns>
        public ICadGdtAnnotation FindGdtById(int gdtId)
        {
            if (gdtAnnotations == null)
            {
                return null;
            }
            return gdtAnnotations.FindByPrimaryId(gdtId);
        }
        /// <summary>
        /// Searches ordinary geometry first and generated caps second, so if both held the same
        /// primary id the ordinary item would be returned.
        /// </summary>
        public ICadSupplementalGeometry FindSupById(int supId)
        {
            if (supplementalGeometry == null && generatedSectionCaps == null)
            {
                return null;
            }
            ICadSupplementalGeometry foundSg = supplementalGeometry == null ? null : supplementalGeometry.FindByPrimaryId(supId);
            if (foundSg == null && generatedSectionCaps != null)
            {
                foundSg = generatedSectionCaps.FindByPrimaryId(supId);
            }
            return foundSg;
        }

        /// <summary>
        /// Requires the annotation's OwnerComponentId to equal this component's Id. The product's
        /// CheckForUniqueId is called with the annotation's Id before either collection changes;
        /// the annotation is then added locally and to the product, and the signature cache is
        /// cleared because ranks depend on collection contents.
        /// </summary>
        public void AddGdt(ICadGdtAnnotation gdtAnnotation)
        {
            if (gdtAnnotation.OwnerComponentId != Id)
            {
                throw new Exception("OwnerComponentId mismatch");
            }
            if (gdtAnnotations == null)
            {
                gdtAnnotations = new OrderedFingerprintedCollection<ICadGdtAnnotation>();
            }
            int newGdtId = gdtAnnotation.Id;
            OwnerCadDoc.GetProduct().CheckForUniqueId(newGdtId);
            gdtAnnotations.Add(gdtAnnotation);
            OwnerCadDoc.GetProduct().AddGdt(gdtAnnotation);
            gdtAnnotationsGeometricSignatureIndexes = null;
        }

        /// <summary>
        /// Removes by PrimaryId locally and then from the product, and clears the signature cache.
        /// Relies on gdtAnnotations having been created by an earlier add.
        /// </summary>
        public void RemoveGdt(ICadGdtAnnotation gdtAnnotation)
        {
            if (gdtAnnotation.OwnerComponentId != Id)
            {
                throw new Exception("OwnerComponentId mismatch");
            }
            gdtAnnotations.RemoveById(gdtAnnotation.PrimaryId);
            OwnerCadDoc.GetProduct().RemoveGdt(gdtAnnotation);
            gdtAnnotationsGeometricSignatureIndexes = null;
        }

        /// <summary>
        /// Follows the same order as AddGdt: owner check, CheckForUniqueId on Id, local add,
        /// product registration, cache reset.
        /// </summary>
        public void AddOverlayTextBox(ICadOverlayTextBox overlayTextBox)
        {
            if (overlayTextBox.OwnerComponentId != Id)
            {
                throw new Exception("OwnerComponentId mismatch");
            }
            if (overlayTextBoxes == null)
            {
                overlayTextBoxes = new OrderedFingerprintedCollection<ICadOverlayTextBox>();
            }
            int newGdtId = overlayTextBox.Id;
            OwnerCadDoc.GetProduct().CheckForUniqueId(newGdtId);
            overlayTextBoxes.Add(overlayTextBox);
            OwnerCadDoc.GetProduct().AddOverlayTextBox(overlayTextBox);
            overlayTextBoxesGeometricSignatureIndexes = null;
        }

        /// <summary>
        /// Like RemoveGdt, relies on the text box collection having been created by an earlier add.
        /// </summary>
        public void RemoveOverlayTextBox(ICadOverlayTextBox overlayTextBox)
        {
            if (overlayTextBox.OwnerComponentId != Id)
            {
                throw new Exception("OwnerComponentId mismatch");
            }
            overlayTextBoxes.RemoveById(overlayTextBox.PrimaryId);
            OwnerCadDoc.GetProduct().RemoveOverlayTextBox(overlayTextBox);
            overlayTextBoxesGeometricSignatureIndexes = null;
        }

        /// <summary>
        /// The cap flag is read once and used both to choose the collection and to choose which
        /// cache to clear, so both steps act on the same collection.
        /// </summary>
        public void RemoveSupplementalGeometry(ICadSupplementalGeometry suppGeom)
        {
            if (suppGeom.OwnerComponentId != Id)
            {
                throw new Exception("OwnerComponentId mismatch");
            }
            var wasGeneratedCap = suppGeom.IsGeneratedCap;
            if (wasGeneratedCap == true)
            {
                generatedSectionCaps.RemoveById(suppGeom.PrimaryId);
            }
            else
            {
                supplementalGeometry.RemoveById(suppGeom.PrimaryId);
            }
            OwnerCadDoc.GetProduct().RemoveSupplementalGeometry(suppGeom);
            if (wasGeneratedCap)
            {
                generatedSectionCapsGeometricSignatureIndexes = null;
            }
            else
            {
                supplementalGeometryGeometricSignatureIndexes = null;
            }
        }

        /// <summary>
        /// Routes the item to the caps or ordinary collection by IsGeneratedCap and creates only
        /// that collection if needed; the uniqueness check, product registration and cache reset
        /// follow the same order as AddGdt.
        /// </summary>
        public void AddGeometry(ICadSupplementalGeometry geometry)
        {
            if (geometry.OwnerComponentId != Id)
            {
                throw new Exception("OwnerComponentId mismatch");
            }
            var generatedCapFlag = geometry.IsGeneratedCap;
            if (generatedCapFlag)
            {
                if (generatedSectionCaps == null)
                {
                    generatedSectionCaps = new OrderedFingerprintedCollection<ICadSupplementalGeometry>();
                }
            }
            else
            {
                if (supplementalGeometry == null)
                {
                    supplementalGeometry = new OrderedFingerprintedCollection<ICadSupplementalGeometry>();
                }
            }
            int newGdtId = geometry.Id;
            OwnerCadDoc.GetProduct().CheckForUniqueId(newGdtId);
            if (generatedCapFlag)
            {
                generatedSectionCaps.Add(geometry);
            }
            else
            {
                supplementalGeometry.Add(geometry);
            }
            OwnerCadDoc.GetProduct().AddSupplementalGeometry(geometry);
            if (generatedCapFlag)
            {
                generatedSectionCapsGeometricSignatureIndexes = null;
            }
            else
            {
                supplementalGeometryGeometricSignatureIndexes = null;
            }
        }

        /// <summary>
        /// Find the GD&T that is most similar to the specified one.
        /// If no match is found, this method will return null.
        /// </summary>
        /// <param name="gdtFingerprint"></param>
        /// <returns></returns>
        public ICadGdtAnnotation FindGdtByFingerprint(GdtFingerprint gdtFingerprint)
        {
            if (gdtAnnotations == null)
            {
                return null;
            }
            var results = gdtAnnotations.FindByFingerprint(gdtFingerprint);
            return ResolveMatches(gdtFingerprint, results);
        }

        public ICadOverlayTextBox FindOverlayTextBoxByFingerprint(OverlayTextBoxFingerprint overlayTextBoxFingerprint)
        {
            if (overlayTextBoxes == null)
            {
                return null;
            }            
            var results = overlayTextBoxes.FindByFingerprint(overlayTextBoxFingerprint);
            return ResolveMatches(overlayTextBoxFingerprint, results);
        }

        /// <summary>
        /// With several matches the first is kept unless its Name differs from the fingerprint's
        /// Name; then the first later match with an equal Name is taken, and if none has it the
        /// first is returned anyway. An error is logged for every multi-match. Example: matches
        /// named a, b, b with fingerprint name b return the second match.
        /// </summary>
        private static TEntity ResolveMatches<TEntity, TFp>(TFp fp, IList<TEntity> matches)
            where TEntity : class, ICadDisplayableChild
            where TFp : EntityFingerprint
        {
            switch (matches.Count)
            {
                case 0:
                    return null;
                
                case 1:
                    return matches[0];

                default:
                    // previous behavior was to return first match, it seems; but I added a name matching heuristic as it
                    // makes more sense in workshare merges.
                    var firstMatch = matches[0];
                    if (firstMatch.Name != fp.Name)
                    {
                        for (int i = 1; i < matches.Count; i++)
                        {
                            if (matches[i].Name == fp.Name)
                            {
                                firstMatch = matches[i];
                                break;
                            }
                        }
                    }
                    LoggingDocument.LogError($"More than one match for FP '{fp}' - returning '{firstMatch.PublishedName}'.");
                    return firstMatch;
            }
        }

        /// <summary>
        /// The fingerprint's own IsGeneratedCap flag picks the collection searched, so a cap
        /// fingerprint never matches ordinary geometry and the reverse.
        /// </summary>
        public ICadSupplementalGeometry FindSupplementalGeometryByFingerprint(SupplementalGeometryFingerprint supplementalGeometryFingerprint)
        {
            OrderedFingerprintedCollection<ICadSupplementalGeometry> targetCollection;
            if (supplementalGeometryFingerprint.IsGeneratedCap) 
            {
                targetCollection = generatedSectionCaps;
            } 
            else 
            {
                targetCollection = supplementalGeometry;
            }
            if (targetCollection == null)
            {
                return null;
            }
            var results = targetCollection.FindByFingerprint(supplementalGeometryFingerprint);
            return ResolveMatches(supplementalGeometryFingerprint, results);
        }

        public int GdtCount
        {
            get
            {
                if (gdtAnnotations == null)
                {
                    return 0;
                }
                return gdtAnnotations.Count;
            }
        }

        /// <summary>
        /// Removes by ViewId only; nameUseCounts keeps its counter, which FixupImportedViewName
        /// resets only when a later view with that name finds no view of that name present.
        /// </summary>
        public void RemoveView(INamedView view)
        {
            if (views == null)
            {
                return;
            }
            views.Remove(view.ViewId);
        }

        /// <summary>
        /// The owner check compares references, so the view must have been built for this exact
        /// component. The dictionary is created before FixupImportedViewName runs, so even the
        /// first view goes through it, keeping its name and recording a count.
        /// </summary>
        public void AddView(INamedView view)
        {
            if (view.OwnerComponent != this)
            {
                throw new Exception("Program error: AddView OwnerComponent mismatch");
            }
            if (views == null)
            {
                views = new MultiIndexDictionary<string, ViewId, INamedView>();
            }
            FixupImportedViewName(view);
            views.Add(view.Name, view.ViewId, view);
        }

        /// <summary>
        /// Makes the view's name unique among current views by appending a counter. Trace: the
        /// first 'Front' records a count of 1 and keeps its name. A second 'Front', while the first
        /// is present, takes num 1, becomes 'Front 01' and raises the count to 2; a third becomes
        /// 'Front 02'. If no view named 'Front' remains, the count resets to 1 and the name is
        /// kept.
        /// </summary>
        private void FixupImportedViewName(INamedView view)
        {
            if (views == null)
            {
                return;
            }
            // The pre-suffix name is kept in NonUniqueName only the first time, so a view already
            // renamed keeps its earliest name there.
            if (!view.NameWasFixed)
            {
                view.NonUniqueName = view.Name;
            }
            if (nameUseCounts == null)
            {
                nameUseCounts = new Dictionary<string, int>();
            }
            if (nameUseCounts.ContainsKey(view.Name))
            {
                if (views.ContainsKey(view.Name))
                {
                    int num = nameUseCounts[view.Name]++;
                    // The post-increment uses the current count as the suffix and stores the next
                    // one. The format pads to at least two digits: 1 gives 01, 123 gives 123.
                    view.Name = view.Name + " " + num.ToString("###00", CultureInfo.InvariantCulture);
                    view.NameWasFixed = true;
                }
                else
                {
                    nameUseCounts[view.Name] = 1;
                }
            }
            else
            {
                nameUseCounts.Add(view.Name, 1);
            }
        }

        public INamedView GetViewByName(string viewName)
        {
            // A null name or a component with no views returns null without a lookup.
            if (viewName == null || views == null)
            {
                return null;
            }
            INamedView value;
            views.TryGetValue(viewName, out value);
            return value;
        }

        public INamedView GetViewById(ViewId id)
        {
            if (views == null)
            {
                return null;
            }
            INamedView value;
            views.TryGetValue(id, out value);
            return value;
        }


        /// <summary>
        /// Sorted by id, as they are defined during CAD creation.
        /// </summary>
        public IEnumerable<INamedView> Views
        {
            get
            {
                if (views == null)
                {
                    return new INamedView[0];
                }
                // Ordered by Id on each enumeration; the query is deferred over the live
                // dictionary.
                return views.Values.OrderBy(v => v.Id);
            }
        }

        public IEnumerable<INamedView> ViewsNotDeleted
        {
            get
            {
                if(views == null)
                {
                    return new INamedView[0];
                }
                // Materialized to a list, so the result is a snapshot that later view additions or
                // removals do not change.
                return Views.Where(view => view.IsDeleted == false).ToList();
            }
        }

        public int ViewCount
        {
            get
            {
                if (views == null)
                {
                    return 0;
                }
                return views.Count;
            }
        }

        /// <summary>
        /// This methods primary use case is at current to infer attribute ids from remnant or imposed parts to the 
        /// current imply displayed assembly. Which is used for authorhising.
        /// see: CadDocImposedAssembly.ConvertCADtoAssemblyProductTreeRecursive
        /// see: CadDocRemnantAssembly.ConvertCADtoAssemblyProductTreeRecursive
        /// </summary>
        /// <param name="fromOtherComponent"></param>
        public void CopyImportedAttributesFromComponent(ICadDagComponent fromOtherComponent)
        {
            if (((CadDocDagComponent)fromOtherComponent).importedAttributePairs != null)
            {
                Dictionary<DynamicAttributeId, CadDocEntity.AttributeInfo> importedAttributePairsFrom = ((CadDocDagComponent)fromOtherComponent).importedAttributePairs;
                if (importedAttributePairs == null)
                {
                    importedAttributePairs = new Dictionary<DynamicAttributeId, CadDocEntity.AttributeInfo>(importedAttributePairsFrom.Count);
                }
                foreach (var importedAttrPair in importedAttributePairsFrom)
                {
                    // Remove-then-Add replaces an existing key, since Dictionary.Add throws on a
                    // duplicate key.
                    if (importedAttributePairs.ContainsKey(importedAttrPair.Key))
                    {
                        importedAttributePairs.Remove(importedAttrPair.Key);
                    }
                    var attrInfoFrom = importedAttrPair.Value;
                    importedAttributePairs.Add(importedAttrPair.Key, new CadDocEntity.AttributeInfo(attrInfoFrom.Value, actionId) { ImportFinished = attrInfoFrom.ImportFinished});
                }
            }
        }

        /// <summary>
        /// Reads base data, the Layer attribute and subclass data first, then walks forward through
        /// the component's child elements, dispatching by element name. Elements with unknown names
        /// are passed over. The loop ends at this component's end tag, at once if the element is
        /// empty, or at end of input.
        /// </summary>
        public override void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            base.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
            Layer = reader.GetAttribute("Layer");
            OnReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);

            // Subclass reads may leave the reader on an attribute; moving back to the element
            // makes Name and NodeType describe the element for the loop below.
            if (reader.NodeType == XmlNodeType.Attribute)
            {
                reader.MoveToElement();
            }
            while(true)
            {
                var name = reader.Name;
                // Checked before dispatching, so a self-closing component element ends the read on
                // the first pass.
                if (name == XmlElementName && (reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement))
                {
                    break;
                }
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (name)
                    {
                        case "Attributes":
                            // For the component named 'root' with actionId -1, attribute values go
                            // to the workspace unless it has already loaded its offline
                            // attributes; in every other case they are stored on this component.
                            if(this.Name == "root" && actionId == -1 && !OwnerCadDoc.Workspace.OfflineAttributesHaveBeenLoaded)
                            {
                                OwnerCadDoc.Workspace.ReadOfflineAttributeValues(reader, attributeIds);
                            }
                            else
                            {
                                ReadOfflineAttributeValues(reader, attributeIds);
                            }
                            break;
                        case "OriginalValues":
                            if(this.Name == "root" && actionId == -1 && !OwnerCadDoc.Workspace.OfflineAttributesHaveBeenLoaded)
                            {
                                OwnerCadDoc.Workspace.ReadOriginalAttributeValues(reader, attributeIds);
                            }
                            else
                            {
                                ReadOriginalAttributeValues(reader, attributeIds);
                            }
                            break;
                        case "PmiAnnotations":
                            // Each handler consumes the wrapper's children; the Read at the end of
                            // the loop then advances from wherever the handler left the reader.
                            ReadGdtAnnotations(reader, documentVersion, fingerprintCatalog, attributeIds);
                            break;
                        case "Views":
                            ReadViews(reader, documentVersion, fingerprintCatalog, attributeIds);
                            break;
                        case "SupplementalGeometry":
                            ReadSupplementalGeometry(reader, documentVersion, fingerprintCatalog, attributeIds);
                            break;
                        case "Primitives":
                            ReadPrimitives(reader, documentVersion);
                            break;
                        case "OverlayTextBoxes":
                            ReadOverlayTextBoxes(reader, documentVersion, fingerprintCatalog, attributeIds);
                            break;
                    }
                }
                // End of input also ends the loop, so reading stops even if this component's end
                // tag is never reached.
                if (!reader.Read())
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Writes one XmlElementName element. In a fingerprint-only pass Layer, subclass data,
        /// attribute values and primitives are left out, while the annotation, view, supplemental
        /// geometry and text box elements are still written. Wrapper elements are written even when
        /// their collections are null, so ReadXml always meets them.
        /// </summary>
        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog,
            Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteStartElement(XmlElementName);
            // subclasses OnWriteXml must be called before attribute values and before views

            // The object are written in a "tree hierarchy" so that a parent is always read before a child.
            // The overall ordering within a parent is not really important (except if attribute values or original values are
            // inherited; in this case attributes should be written BEFORE childnodes).

            base.WriteXml(writer, fingerprintCatalog, idToIndexMap);

            // Only write the entire within the FP only pass if required
            if (!fingerprintCatalog.IsFingerprintOnlyPass)
            {
                writer.WriteAttributeString("Layer", this.Layer);
                OnWriteXml(writer, fingerprintCatalog, idToIndexMap);

                WriteOfflineAttributeValues(writer, idToIndexMap);
                WriteOriginalAttributeValues(writer, idToIndexMap);
            }

            writer.WriteStartElement("PmiAnnotations");
            WriteGdtAnnotations(writer, idToIndexMap, fingerprintCatalog);
            writer.WriteEndElement(); // PmiAnnotations

            // WriteViews writes its own Views wrapper, unlike the other three collections, whose
            // wrappers are opened here.
            WriteViews(writer, idToIndexMap, fingerprintCatalog);

            writer.WriteStartElement("SupplementalGeometry");
            WriteSupplementalGeometry(writer, idToIndexMap, fingerprintCatalog);
            writer.WriteEndElement(); // SupplementalGeometry
            writer.WriteStartElement("OverlayTextBoxes");
            WriteOverlayTextBoxes(writer, idToIndexMap, fingerprintCatalog);
            writer.WriteEndElement(); // OverlayTextBoxes

            // Only write the entire within the FP only pass if required
            if (!fingerprintCatalog.IsFingerprintOnlyPass)
            {
                WritePrimitives(writer);
            }

            writer.WriteEndElement();
        }

        public override HashSet<DynamicObjectId> GetObjectCollectionIds(DynamicObjectTypeId objectTypeId)
        {
            // Only the GD&T object type yields ids, taken from all annotations including deleted
            // ones; any other type gets a new empty set.
            if (objectTypeId == StandardDynamicObjectTypes.GdtType.Id)
            {
                var gdts = GdtAnnotations.Select(g => g.UniqueId);
                return new HashSet<DynamicObjectId>(gdts);
            }
            else
            {
                return new HashSet<DynamicObjectId>();
            }
        }
        

        /// <summary>
        /// Loops over View children, building each view from the reader and adding it through
        /// AddView, so duplicate names get suffixes as they are read. After each view the reader
        /// moves past its content and end tag. The loop stops on an end tag, or when the reader is
        /// neither on a new View start tag nor able to reach a following View sibling.
        /// </summary>
        private void ReadViews(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            if (reader.ReadToDescendant("View"))
            {
                while(true)
                {
                    // NOTE: conversion must be via complete xml as we rely on seeking ability for older file formats
                    AddView(NamedView.CreateViewFromXml(reader, documentVersion, OwnerCadDoc, this, fingerprintCatalog, attributeIds));
                    reader.Skip();
                    reader.ReadEndElement();
                    if (!reader.IsStartElement("View") && (reader.NodeType == XmlNodeType.EndElement || !reader.ReadToNextSibling("View")))
                    {
                        break;
                    }
                }
            }
        }

        private void WriteViews(XmlWriter writer, Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteStartElement("Views");
            if (views != null)
            {
                // Written in the dictionary's enumeration order, not the Id order that the Views
                // property uses.
                foreach (INamedView current in views.Values)
                {
                    writer.WriteStartElement("View");
                    current.WriteXml(writer, fingerprintCatalog, attributeIdToOriginalValueMap);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement(); // Views
        }

        protected virtual void WritePrimitives(XmlWriter writer)
        {
        }

        private void WriteGdtAnnotations(XmlWriter writer, Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap, IFingerprintCatalog fingerprintCatalog)
        {
            if (gdtAnnotations == null)
            {
                return;
            }
            // Annotations with IsBalloon set are left out of the output, so ReadGdtAnnotations
            // never sees them.
            foreach (ICadGdtAnnotation current in gdtAnnotations.Where(g => !g.IsBalloon))
            {
                current.WriteXml(writer, fingerprintCatalog, attributeIdToOriginalValueMap);
            }
        }

        private void WriteSupplementalGeometry(XmlWriter writer, Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap, IFingerprintCatalog fingerprintCatalog)
        {
            if (supplementalGeometry == null && generatedSectionCaps == null)
            {
                return;
            }
            // Ordinary geometry and generated caps both go into the single SupplementalGeometry
            // element, ordinary first; on reading, AddGeometry separates them again by
            // IsGeneratedCap.
            foreach (ICadSupplementalGeometry current in this.SupplementalGeometry)
            {
                current.WriteXml(writer, fingerprintCatalog, attributeIdToOriginalValueMap);
            }
        }

        private void WriteOverlayTextBoxes(XmlWriter writer, Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap, IFingerprintCatalog fingerprintCatalog)
        {
            if (overlayTextBoxes == null)
            {
                return;
            }
            foreach (ICadOverlayTextBox current in overlayTextBoxes)
            {
                current.WriteXml(writer, fingerprintCatalog, attributeIdToOriginalValueMap);
            }
        }

        /// <summary>
        /// Pushes this component's OwnerCadDoc down to every contained annotation, geometry item,
        /// cap, view and text box, so they all report the same document after the owner changes.
        /// </summary>
        protected override void OnSetOwnerDoc()
        {
            if (gdtAnnotations != null)
            {
                foreach (ICadGdtAnnotation current in gdtAnnotations)
                {
                    current.OwnerCadDoc = OwnerCadDoc;
                }
            }
            if (supplementalGeometry != null)
            {
                foreach (ICadSupplementalGeometry current2 in supplementalGeometry)
                {
                    current2.OwnerCadDoc = OwnerCadDoc;
                }
            }
            if (generatedSectionCaps != null)
            {
                foreach (ICadSupplementalGeometry current3 in generatedSectionCaps)
                {
                    current3.OwnerCadDoc = OwnerCadDoc;
                }
            }
            if (views != null)
            {
                foreach (INamedView current4 in views.Values)
                {
                    current4.OwnerCadDoc = OwnerCadDoc;
                }
            }
            if (overlayTextBoxes != null)
            {
                foreach (ICadOverlayTextBox current5 in overlayTextBoxes)
                {
                    current5.OwnerCadDoc = OwnerCadDoc;
                }
            }
        }

        /// <summary>
        /// Subclasses should override this method to access/set their own xml elements (such as 'Primitives' in older CADs for CadDocGeomInstance etc.).
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="documentVersion"></param>
        protected virtual void ReadPrimitives(XmlReader reader, Version documentVersion)
        {
        }

        private void ReadGdtAnnotations(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // Moves back to the wrapper element in case the reader sits on one of its attributes,
            // so the descendant search starts from the PmiAnnotations element.
            reader.MoveToElement();

            // Each PmiAnnotation child is read in turn until no further sibling of that name
            // exists.
            if (reader.ReadToDescendant("PmiAnnotation"))
            {
                while(true)
                {
                    ReadGdtAnnotation(reader, documentVersion, fingerprintCatalog, attributeIds);
                    if (!reader.ReadToNextSibling("PmiAnnotation"))
                    {
                        break;
                    }
                }
            }
        }

        private void ReadGdtAnnotation(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // A blank annotation bound to this component is filled from XML and then passed to
            // AddGdt. AddGdt checks the owner id, calls CheckForUniqueId and registers the
            // annotation with the product.
            ICadGdtAnnotation cadGdtAnnotation = CreateCadGdtAnnotation(null, GdtType.GD_T_UNSET);
            cadGdtAnnotation.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
            AddGdt(cadGdtAnnotation);
        }

        /// <summary>
        /// Same pattern as ReadGdtAnnotations for OverlayTextBox children, each added through
        /// AddOverlayTextBox.
        /// </summary>
        private void ReadOverlayTextBoxes(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            reader.MoveToElement();

            if (reader.ReadToDescendant("OverlayTextBox"))
            {
                while (true)
                {
                    ReadOverlayTextBox(reader, documentVersion, fingerprintCatalog, attributeIds);
                    if (!reader.ReadToNextSibling("OverlayTextBox"))
                    {
                        break;
                    }
                }
            }
        }

        private void ReadOverlayTextBox(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            ICadOverlayTextBox cadOverlayTextBox = CreateCadOverlayTextBox(null);
            cadOverlayTextBox.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
            AddOverlayTextBox(cadOverlayTextBox);
        }

        /// <summary>
        /// Same pattern for Geometry children; AddGeometry sorts each item into caps or ordinary
        /// geometry by its IsGeneratedCap flag after reading.
        /// </summary>
        private void ReadSupplementalGeometry(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            reader.MoveToElement();
            if (reader.ReadToDescendant("Geometry"))
            {
                while(true)
                {
                    ReadGeometry(reader, documentVersion, fingerprintCatalog, attributeIds);
                    if (!reader.ReadToNextSibling("Geometry"))
                    {
                        break;
                    }
                }
            }
        }

        private void ReadGeometry(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            ICadSupplementalGeometry cadGeometry = CreateCadGeometry(null, SupplementalGeometryType.GEOMETRY_UNSET);
            cadGeometry.ReadXml(reader, documentVersion, fingerprintCatalog, attributeIds);
            AddGeometry(cadGeometry);
        }

        /// <summary>
        /// Only GD&amp;T annotations are searched; supplemental geometry, caps, text boxes and
        /// views with that id give false.
        /// </summary>
        public bool ContainsId(int entityId)
        {
            if (gdtAnnotations == null)
            {
                return false;
            }
            return gdtAnnotations.ContainsId(entityId);
        }

        /// <summary>
        /// These factories bind the new item to this component but do not add it. Callers must pass
        /// the result to AddGdt, AddOverlayTextBox or AddGeometry to store it here and register it
        /// with the product.
        /// </summary>
        public ICadGdtAnnotation CreateCadGdtAnnotation(string gdtId, GdtType gdtType)
        {
            return new CadDocGdtAnnotation(gdtId, gdtType, this);
        }
        public ICadOverlayTextBox CreateCadOverlayTextBox(string gdtId)
        {
            return new CadDocOverlayTextBox(gdtId, this);
        }


        public ICadSupplementalGeometry CreateCadGeometry(string supplementalGeometryId, SupplementalGeometryType supplementalGeometryType)
        {
            return new CadDocSupplementalGeometry(supplementalGeometryId, supplementalGeometryType, this);
        }

        /// <summary>
        /// Starts from a new BBox and a default-constructed Matrix4x4 and lets the subclass's
        /// AddToBoundingBox grow the box.
        /// </summary>
        public BBox CalculateBoundingBox(bool geometryOnly)
        {
            BBox bbox = new BBox();
            this.AddToBoundingBox(bbox, new Matrix4x4(), geometryOnly);
            return bbox;
        }
    }
}
