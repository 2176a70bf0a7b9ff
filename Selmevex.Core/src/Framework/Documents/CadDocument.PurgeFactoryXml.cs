/*
 * Resolves fingerprints to entities by checking the fingerprint's runtime type, and purges every
 * entity, occurrence, attribute, document and file tied to an action id. It also creates and
 * registers parts, assemblies, instances and views, and saves or loads the document as XML.
 * Writing makes two passes: a first pass into a discarded stream fills a fingerprint catalog, then
 * the real pass writes that catalog ahead of the content so entities can refer to catalog ids.
 * Reading works through elements one at a time and keeps cross-references as raw ids in
 * dictionaries. Once the loop ends it wires those ids to objects, resolves occurrence sharables
 * and applies buffered original attribute values, so every reference resolves whatever the element
 * order.
 */
using System;
using System.Xml.Serialization;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Documents.Script;
using System.Xml;
using System.Linq;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Documents
{
    public partial class CadDocument : MarshalByRefObject, ICadDocument, IHideableEntityProvider, IFastEntityProvider
    {
        #region IProduct Members
        #region Fingerprinting
    
	    /// <summary>
	    /// Entity fingerprint kinds are searched only when a root assembly exists. Part, assembly,
	    /// instance and occurrence fingerprints return the helper's result and code at once. The
	    /// other kinds fall through when their helper finds nothing and end with ErrorNotFound
	    /// unless a later check matches. Workspace fingerprints match even without a root assembly,
	    /// and document and page fingerprints are checked only when DocumentCount is above zero.
	    /// </summary>
	    public ICadEntity FindEntityByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode)
        {
	        if (RootAssembly != null)
	        {
		        // For these first four kinds the helper's return value and outCode pass through
		        // unchanged, including its own failure codes.
		        if (fingerprint is PartFingerprint)
		        {
			        return FindPartByFingerprint(fingerprint, out outCode);
		        }

		        if (fingerprint is AssemblyFingerprint)
		        {
			        return  FindAssemblyByFingerprint(fingerprint, out outCode);
		        }

		        if (fingerprint is InstanceFingerprint)
		        {
			        return  FindInstanceByFingerprint(fingerprint, out outCode);
		        }

		        if (fingerprint is OccurrenceFingerprint)
		        {
			        return FindOccurrenceByFingerprint(fingerprint, out outCode);
		        }

		        // Both the entity and the occurrence variant of a GDT fingerprint go to the same
		        // finder. A null result does not return here; control continues to the later
		        // checks.
		        if (fingerprint is GdtFingerprint || fingerprint is GdtOccurrenceFingerprint)
		        {
			        var gdt = FindGdtByFingerprint(fingerprint);
			        if (gdt != null)
			        {
				        outCode = EFingerprintMatchCodes.Success;
				        return gdt;
			        }
		        }

		        if (fingerprint is OverlayTextBoxFingerprint || fingerprint is OverlayTextBoxOccurrenceFingerprint)
		        {
			        var overlayTextBox = FindOverlayTextBoxByFingerprint(fingerprint);
			        if (overlayTextBox != null)
			        {
				        outCode = EFingerprintMatchCodes.Success;
				        return overlayTextBox;
			        }
		        }

		        if (fingerprint is SupplementalGeometryFingerprint ||
		            fingerprint is SupplementalGeometryOccurrenceFingerprint)
		        {
			        var supplementalGeometry = FindSupplementalGeometryByFingerprint(fingerprint);
			        if (supplementalGeometry != null)
			        {
				        outCode = EFingerprintMatchCodes.Success;
				        return supplementalGeometry;
			        }
		        }

		        if (fingerprint is ViewFingerprint || fingerprint is ViewOccurrenceFingerprint)
		        {
			        var view = FindViewByFingerprint(fingerprint);
			        if (view != null)
			        {
				        outCode = EFingerprintMatchCodes.Success;
				        return view;
			        }
		        }

		        // The pattern match binds the typed fingerprint so its EntityId can be used for a
		        // direct id lookup.
		        if (fingerprint is EntityIdFingerprint entIdFingerprint)
		        {
			        var result = FindEntityByCoreEntityId(entIdFingerprint.EntityId);
			        if (result != null)
			        {
				        outCode = EFingerprintMatchCodes.Success;
				        return result;
			        }
		        }
	        }

            // The workspace is returned as-is, without any search, so this match can succeed on a
            // document that has no root assembly.
            if (fingerprint is WorkspaceFingerprint)
	        {
		        outCode = EFingerprintMatchCodes.Success;
		        return Workspace;
	        }

            if (DocumentCount > 0)
            {
                if (fingerprint is DocumentFingerprint)
                {
	                var searchResults = documents.FindByFingerprint(fingerprint);
	                // Exactly one hit is needed. Zero hits, or several such as two documents with
	                // equal fingerprints, leave the method to report ErrorNotFound.
	                if (searchResults.Count == 1)
	                {
		                outCode = EFingerprintMatchCodes.Success;
		                return searchResults[0];
	                }
                }

                if (fingerprint is DocumentPageFingerprint docPageFp)
                {
	                // Pages are compared with Equals in a linear scan over all document pages, and
	                // again a single match is required.
	                ICadDocDocumentPage[] pages = DocumentPages.Where(dp => dp.Fingerprint.Equals(docPageFp)).ToArray();
	                if (pages.Length == 1)
	                {
		                outCode = EFingerprintMatchCodes.Success;
		                return pages[0];
	                }
                }
            }

            outCode = EFingerprintMatchCodes.ErrorNotFound;
	        return null;
        }

        /// <summary>
        /// Purge clears the fast name index first, because the steps below remove named entities.
        /// It then drops root DAG instances and the format-id map entry for the action, removes the
        /// entities passed in, and removes occurrences, imported attributes, components, documents
        /// and files whose action id equals actionIdHint. The occurrence tree is rebuilt once,
        /// between the occurrence removals and the component removals.
        /// </summary>
        public void Purge(IList<ICadEntity> deadEntities, int actionIdHint)
        {
	        ClearFastNameIndex();

	        rootDagAssembly?.PurgeInstancesWithActionId(actionIdHint);

	        actionIdToFormatIdMap.Remove(actionIdHint);

	        // Process deleted entities
	        foreach (ICadEntity ent in deadEntities)
	        {
		        // The as-casts are tried in order: instance, DAG component, GDT, overlay text box,
		        // view. An entity implementing several of these is handled only by the first that
		        // matches, and an entity matching none is skipped silently.
		        ICadInstance inst = ent as ICadInstance;
		        if (inst != null)
		        {
			        PurgeInstance(inst);
		        }
		        else
		        {
			        ICadDagComponent component = ent as ICadDagComponent;
			        if (component != null)
			        {
				        PurgeComponent(component);
			        }
			        else
			        {
				        ICadGdtAnnotation gdt = ent as ICadGdtAnnotation;
				        if (gdt != null)
				        {
					        // GDTs, overlay text boxes and views are detached through their owner
					        // component rather than through a document-level remove.
					        gdt.OwnerComponent.RemoveGdt(gdt);
				        }
				        else
				        {
					        ICadOverlayTextBox overlayTextBox = ent as ICadOverlayTextBox;
					        if (overlayTextBox != null)
					        {
						        overlayTextBox.OwnerComponent.RemoveOverlayTextBox(overlayTextBox);
					        }
					        else
					        {
						        INamedView view = ent as INamedView;
						        if (view != null)
						        {
							        view.OwnerComponent.RemoveView(view);
						        }
					        }
				        }
			        }
		        }
	        }

	        // Purge any occurrences created by this action
	        foreach (ICadComponentOccurrence occ in new List<ICadComponentOccurrence>(allComponentOccurrences))
	        {
		        // Iterating a copied list lets RemoveOccurrence change allComponentOccurrences
		        // during the loop. The root occurrence is always kept, even when its ActionId
		        // equals the one being purged.
		        if (occ != rootOccurrence && occ.ActionId == actionIdHint)
		        {
			        RemoveOccurrence(occ);
		        }
	        }

	        // Attributes the workspace imported under this action are removed, so the workspace
	        // keeps no attribute ids from the purged action.
	        foreach (DynamicAttributeId attributeId in Workspace.GetImportedAttributeIdsWithActionId(actionIdHint))
	        {
		        Workspace.RemoveImportedAttribute(attributeId);
	        }

	        // The tree is rebuilt once, after all occurrence removals, instead of after each
	        // RemoveOccurrence call.
	        RebuildOccurrenceTree();

	        // Purge any components created by this action
	        foreach (ICadDagComponent comp in Components.Where(c => c.SourceActionId == actionIdHint).ToArray())
	        {
		        // ToArray takes a snapshot so removals can change Components safely. Any component
		        // that is not a part is cast to ICadAssembly, and that cast throws if the
		        // component is neither.
		        if (comp is ICadPart part)
		        {
			        RemovePart(part);
		        }
		        else
		        {
			        RemoveAssembly((ICadAssembly)comp);
		        }
	        }

            // Each document is removed by id, a DocumentRemoved event is sent with a null payload,
            // and only then is the document disposed.
            foreach (ICadDocDocument doc in documents.Where(d => d.ActionId == actionIdHint).ToArray())
            {
	            documents.RemoveById(doc.Id);
                SendBrokeredEvent(BrokeredEventType.DocumentRemoved, null);
                doc.Dispose();
            }

            // Files are removed and announced with FileRemoved, but unlike documents they are not
            // disposed here.
            foreach (ICadDocFile file in files.Where(f => f.ActionId == actionIdHint).ToArray())
            {
	            files.Remove(file);
                SendBrokeredEvent(BrokeredEventType.FileRemoved, null);
            }
        }

        /// <summary>
        /// Purging is depth-first: every instance inside the referenced assembly is purged before
        /// the instance itself. For a chain A → assembly X → B → assembly Y → C, the order is C,
        /// then B, then A.
        /// </summary>
        private void PurgeInstance(ICadInstance deadInstance)
        {
	        // Depth-first traversal down the instance tree
	        if (deadInstance.ReferencedAssembly != null)
	        {
		        // The child instances are copied into a list so the loop does not enumerate the
		        // live collection while children are being removed.
		        List<ICadInstance> instances = new List<ICadInstance>();
		        instances.AddRange(deadInstance.ReferencedAssembly.Instances);
                foreach (ICadInstance containedInstance in instances)
		        {
			        PurgeInstance(containedInstance);
		        }
	        }
	        
	        // The instance leaves the document's registry first and then leaves its container
	        // assembly.
	        RemoveInstance(deadInstance);
	        
	        // The instance may not have a container assembly, so we need to do a null check
	        deadInstance.ContainerAssembly?.RemoveInstance(deadInstance);
        }

        /// <summary>
        /// Only instances whose ReferencedEntity is the dead component are purged, each with its
        /// subtree. The component itself stays; Purge removes components later by action id.
        /// </summary>
        private void PurgeComponent(ICadDagComponent deadComponent)
        {
            // Remove instances whose referenced part was removed
	        foreach ( ICadInstance inst in new List<ICadInstance>(allInstances))
	        {
		        // A snapshot of allInstances is iterated because PurgeInstance removes instances
		        // from the document while this loop runs.
		        if (inst.ReferencedEntity == deadComponent)
		        {
			        PurgeInstance(inst);
		        }
	        }
        }

        /// <summary>
        /// Clears the name index, drops the assembly by id, and removes its GDTs, supplemental
        /// geometry, overlay text boxes and views (views by id). The DAG-removed event fires only
        /// after all owned items are gone.
        /// </summary>
        public void RemoveAssembly(ICadAssembly assembly)
        {
	        ClearFastNameIndex();
	        allAssemblies.RemoveById(assembly.Id);
		    foreach (ICadGdtAnnotation gdt in assembly.GdtAnnotations)
		        RemoveGdt(gdt);
		    foreach (var s in assembly.SupplementalGeometry)
			    RemoveSupplementalGeometry(s);
		    foreach (var otb in assembly.OverlayTextBoxes)
			    RemoveOverlayTextBox(otb);
		    foreach (var view in assembly.Views)
	        {
		        RemoveView(view.Id);
	        }

			FireDagEntityRemoved(assembly.Id);
        }

        public List<ICadEntity> OccurrencesWithName(string name)
        {
	        // String == is an ordinal, case-sensitive comparison. The result is a new list, which
	        // is empty when no occurrence has the name.
	        return Occurrences.Where(occurrence => occurrence.Name == name).Cast<ICadEntity>().ToList();
        }
        #endregion

        #region Fast name index
	    // This function takes a mapping of unique name/publishedName pairs to ICadEntity and a list of 
        // signatures built off an occurrence's geometry bounding boxes.  It returns the best fit ICadEntity
        // based on the exact name and signature resolutions.
        //
        // If neither signatures nor publishedNames matched, return null and error code == NOT_FOUND
        // If there was only one publishedName, and only one signature, return that ICadEntity and a success code
        // If there was only one publishedName, and no signatures, return that ICadEntity and "wild_name" code
        // If there was only one signature, and no publishedNames, return that ICadEntity and "wild_sig" code
	    private static ICadEntity ResolveNamesAndSignatures(
		    IDictionary<int, ICadEntity> nameCandidates, string extractedName,
	        int nameIndex, IList<ICadEntity> signatureCandidates, out EFingerprintMatchCodes outCode)
	    {
		    // Exact match on publishedName and signature
		    ICadEntity targetEntity = null;

		    // ErrorNotFound is the default; each branch below either replaces it or keeps it.
		    outCode = EFingerprintMatchCodes.ErrorNotFound;

		    // GUID-based names are matched only by exact name equality against the name
		    // candidates, and signature candidates are ignored. The first match in dictionary
		    // enumeration order wins, and when nothing matches the result is null with
		    // ErrorNotFound.
		    if (IsGuidBasedName(extractedName))
		    {
			    if (outCode == EFingerprintMatchCodes.ErrorNotFound)
			    {
				    foreach (var kvp in nameCandidates)
				    {
					    if (kvp.Value.Name.Equals(extractedName))
					    {
						    outCode = EFingerprintMatchCodes.Success;
						    targetEntity = kvp.Value;
						    break;
					    }
				    }
			    }
		    }
		    else
		    {
			    // With no candidates of either kind, the method returns null with ErrorNotFound.
			    if (signatureCandidates.Count == 0 && nameCandidates.Count == 0)
			    {
				    outCode = EFingerprintMatchCodes.ErrorNotFound;
			    }

			    // Lucky!  Exactly one possible hit like this, just assume it is right
			    else if (nameCandidates.Count == 1 && signatureCandidates.Count == 1)
			    {
				    // With one candidate of each kind, a match needs the same entity on both sides
				    // or a signature candidate whose Name equals extractedName. Example: name {4:
				    // A}, signature [A] gives Success with A; name {4: A}, signature [B] named
				    // differently gives ErrorHashesDoNotMatch with null.
				    if (nameCandidates.Values.First() == signatureCandidates[0] ||
				        signatureCandidates[0].Name == extractedName)
				    {
					    outCode = EFingerprintMatchCodes.Success;
					    targetEntity = signatureCandidates[0];
				    }
				    else
				    {
					    outCode = EFingerprintMatchCodes.ErrorHashesDoNotMatch;
				    }
			    }

			    // Wildcard match on name, but an exact match on signature
			    else if (nameCandidates.Count == 0)
			    {
				    // Without name candidates, a single signature candidate is accepted as
				    // WildcardName. Two or more give ErrorAmbiguous with null.
				    if (signatureCandidates.Count == 1)
				    {
					    outCode = EFingerprintMatchCodes.WildcardName;
					    targetEntity = signatureCandidates[0];
				    }
				    else
				    {
					    outCode = EFingerprintMatchCodes.ErrorAmbiguous;
				    }
			    }

			    // We have an exact name match, but no matching signature
			    else if (signatureCandidates.Count == 0)
			    {
				    // Without signature candidates, a single name candidate is WildcardGeometry.
				    // With several, the entry keyed by nameIndex is chosen. Example: {0: A, 1: B}
				    // with nameIndex 1 gives B as WildcardGeometry, while nameIndex 7 gives
				    // ErrorAmbiguous; TryGetValue then sets targetEntity to null.
				    if (nameCandidates.Count == 1)
				    {
					    outCode = EFingerprintMatchCodes.WildcardGeometry;
					    targetEntity = nameCandidates.Values.First();
				    }
				    else if (nameCandidates.TryGetValue(nameIndex, out targetEntity))
				    {
					    outCode = EFingerprintMatchCodes.WildcardGeometry;
				    }
				    else
				    {
					    outCode = EFingerprintMatchCodes.ErrorAmbiguous;
				    }
			    
			    }

			    // Both name and signature matching yielded results
			    // Should have signature, but nameCandidates could have multiple matched
			    else if (signatureCandidates.Count > 0 && nameCandidates.Count > 0)
			    {
				    // Counts name candidates that also appear among signature candidates, keeping
				    // the last one seen. A hit whose key equals nameIndex resets the count to 1
				    // and stops the loop. Example: names {0: A, 1: B, 2: C}, signatures [A, C]:
				    // nameIndex 2 gives Success with C, while nameIndex 5 counts 2 and gives
				    // ErrorAmbiguous with null.
				    int combinedMatchedCount = 0;
				    foreach (var kvp in nameCandidates)
				    {
					    if (signatureCandidates.Contains(kvp.Value))
					    {
						    combinedMatchedCount++;
						    targetEntity = kvp.Value;

						    // Definitive match.  This doesn't count as wild name or wild geometry
						    if (kvp.Key == nameIndex)
						    {
							    combinedMatchedCount = 1;
							    break;
						    }
					    }
				    }

				    if (combinedMatchedCount == 1)
				    {
					    // We found exactly one unique name/signature match
					    outCode = EFingerprintMatchCodes.Success;
				    }
				    else if (combinedMatchedCount == 0)
				    {
					    // No name candidate matched any signature candidate
					    outCode = EFingerprintMatchCodes.ErrorHashesDoNotMatch;
					    targetEntity = null;
				    }
				    else if (combinedMatchedCount > 1)
				    {
					    // It was ambiguous, there's more than one possible match
					    outCode = EFingerprintMatchCodes.ErrorAmbiguous;
					    targetEntity = null;
				    }
			    }
		    }

		    return targetEntity;
	    }

	    /// <summary>
	    /// Returns true when the name is longer than 32 characters and the character just before
	    /// its last 32 is a dot. The trailing characters are not checked for being hex.
	    /// </summary>
	    private static bool IsGuidBasedName(string extractedName)
	    {
		    // A name must have a number and a guid, must be long enough to have the Guid + the appended number
		    // The length of the hex-encoded guid is 32
		    if (extractedName.Length > 32)
		    {
			    // Example: a 40-character name gives index 40 - 32 - 1 = 7, so "Bracket." followed
			    // by 32 characters qualifies. A name of exactly 32 characters or fewer never
			    // qualifies.
			    int appendedGuidIndex = extractedName.Length - 32 - 1;
			    if (extractedName[appendedGuidIndex] == '.')
			    {
				    return true;
			    }
		    }

		    return false;
	    }

        #endregion

        #endregion
	    #region Factory functions
	    public INamedView CreateNamedView(string name, RenderMode renderMode, int creatingActionId, ICadDagComponent ownerComponent)
		{
		    // Only constructs the view with this document and its owner component; unlike the
		    // part, assembly and instance factories, no Add call is made here.
		    return new NamedView(name, renderMode, creatingActionId, this, ownerComponent);
	    }

	    /// <summary>
	    /// Create and add a part to the document
	    /// </summary>
	    public ICadPart CreateCadPart()
	    {
            // Delegates with a null id to the overload below.
            return CreateCadPart(null);
        }

        public ICadPart CreateCadPart(int? id)
        {
	        // The part is constructed and then registered through AddPart, so a caller never gets
	        // an unregistered part.
	        ICadPart part = new CadDocPart(this, id);
	        AddPart(part);
	        return part;
        }

        /// <summary>
        /// Create an empty root assembly
        /// </summary>
        public ICadAssembly CreateRootAssembly()
        {
            // Only one root assembly is allowed; a second call throws instead of replacing the
            // existing root.
            if (RootAssembly != null)
            {
                throw new Exception("Root assembly already exists");
            }

            // The root is built through CreateCadAssembly, so it is also registered in the
            // document's assembly collection.
            RootAssembly =  CreateCadAssembly();
	        RootAssembly.ForceSetNameToBeRoot();
            // The published name is set after the name is forced to root, so both identify the
            // assembly as the root.
            RootAssembly.PublishedName = RootAssemblyPublishedName;

            return RootAssembly;
        }

        public ICadAssembly CreateRootAssemblyAndForceSetId(int id)
        {
	        // Same guard and steps as CreateRootAssembly, but the root's id is forced to the given
	        // value as well as its name.
	        if (RootAssembly != null)
	        {
		        throw new Exception("Root assembly already exists");
	        }

	        RootAssembly = CreateCadAssembly();
	        RootAssembly.ForceSetIdAndNameToBeRoot(id);
			RootAssembly.PublishedName = RootAssemblyPublishedName;

	        return RootAssembly;
        }

        /// <summary>
        /// Creates an empty assembly that is not explicitly rooted in the CAD document tree
        /// If you need to create an extern part assembly, use CreateCadPart instead
        /// </summary>
        /// <returns>An assembly document with no parent</returns>
        public ICadAssembly CreateCadAssembly()
        {
	        // Constructed and registered, but attached to no parent instance.
	        ICadAssembly assembly = new CadDocAssembly(this);
	        AddAssembly(assembly);
	        return assembly;
        }

        /// <summary>
        /// Adds an empty instance to the document
        /// </summary>
        /// <returns>An empty instance with no placement data not connected to any document tree</returns>
        public ICadInstance CreateCadInstance()
        {
	        // Registered with the document but placed in no assembly; the caller must add it to
	        // one.
	        ICadInstance instance = new CadDocInstance(this);
	        AddInstance(instance);
	        return instance;
        }


        public ICadPart CopyCadPart(ICadPart sourcePart, string newName, string newPublishedName, int newActionId,
            bool copyAll)
        {
            // The copy is deep-copied into this document under the new names and action id, then
            // registered as a part.
            ICadPart copiedPart = sourcePart.DeepCopy(this, false, newName, newPublishedName, newActionId, false,
                copyAll);

            AddPart(copiedPart);

            return copiedPart;
        }

        /// <summary>
        /// Makes a copy of an assembly with all the same instances and parts, but no displayed instances or occurrences
        /// This is used for configurable products, where this original structure will be used to replace the 
        /// updated/current structure on disk
        /// </summary>
        /// <param name="sourceAssembly"></param>
        /// <returns></returns>
        public ICadAssembly CopyOriginalAssembly(ICadAssembly sourceAssembly, bool copyAll)
        {
	        // Steps: deep-copy the assembly, register it, clear its instances, then deep-copy each
	        // of the source's OriginalInstances into this document and add it. Finally the copy's
	        // original list is overwritten, so its current and original instance lists both hold
	        // these fresh copies.
	        ICadAssembly assemblyCopy =
		        sourceAssembly.DeepCopy(this, false, false, copyAll);
	        AddAssembly(assemblyCopy);

            assemblyCopy.ClearInstances();
            
            // Put the source document's instances into the target document's consumed instance list
	        foreach (var instance in sourceAssembly.OriginalInstances)
	        {
		        var instanceCopy = CopyCadInstance(instance);
		        assemblyCopy.AddInstance(instanceCopy);
	        }

            // Replace the original instance list with the current copied instances
	        assemblyCopy.OverwriteOriginalInstancesWithCurrentInstances();

	        return assemblyCopy;
        }

        private ICadInstance CopyCadInstance(ICadInstance sourceInstance)
        {
	        // Each copied instance is registered with this document before the caller adds it to
	        // an assembly.
	        ICadInstance instanceCopy = sourceInstance.DeepCopy(this);
	        AddInstance(instanceCopy);
	        return instanceCopy;
        }
	    #endregion

	    #region XML Serialization
	    public void ReadXml(XmlReader xmlReader)
	    {
		    // Filled by the FingerprintCatalog element. WriteXml emits that element before any
		    // content that uses catalog ids, so later readers can resolve them.
		    ReadOptimizedFingerprintCatalog fingerprintCatalog = new ReadOptimizedFingerprintCatalog();

		    //Reset ourselves before reading
		    Version = null;

		    //// A hashtable to save referenced Component Ids by instances
		    IDictionary<int, int[]> componentRefIdHash = new Dictionary<int, int[]>();

		    //// A hashtable to hang on to the Ids of component references
		    IDictionary<int, int> instanceRefEntIdHash = new Dictionary<int, int>();
		    // Original referenced-entity ids are kept apart from current ones so wiring can
		    // restore both links.
		    IDictionary<int, int> instanceOriginalRefEntIdHash = new Dictionary<int, int>();

		    // Maps every read assembly, instance and part by id. When ids repeat, the first entity
		    // read under that id is kept.
		    IDictionary<int, ICadDagBase> cadDocIdHash = new Dictionary<int, ICadDagBase>();

		    // Passed by ref so the first Assembly element read becomes RootAssembly and the flag
		    // turns false for the rest.
		    bool isRootAssemblyFlag = true;

		    // Stays null until the AttributeIdCatalog element is read; any element read before it
		    // receives null.
		    AttributeIdAndType[] attributeIds = null;

		    while (xmlReader.Read())
		    {
			    // End elements are skipped, and names not listed in the switch, such as the
			    // Product wrapper, fall through without action, so the loop moves on to their
			    // children.
			    if (xmlReader.NodeType == XmlNodeType.EndElement)
				    continue;

			    string elementName = xmlReader.Name;

			    switch (elementName)
			    {
				    case "FingerprintCatalog":
						// The catalog reads its own content from the current reader position.
						fingerprintCatalog.ReadXml(xmlReader);
					    break;

				    case "AttributeIdCatalog":
					    attributeIds = ReadAttributeIdCatalog(xmlReader);
					    break;

				    case "Workspace":
					    ReadWorkspace(xmlReader, fingerprintCatalog, attributeIds);
					    break;

				    case "Assembly":
					    ReadAssembly(xmlReader, ref isRootAssemblyFlag, componentRefIdHash, cadDocIdHash,
						    fingerprintCatalog, attributeIds);
					    break;

				    case "Instance":
						ReadInstance(xmlReader, cadDocIdHash, instanceRefEntIdHash, instanceOriginalRefEntIdHash,
						    fingerprintCatalog, attributeIds);
					    break;

				    case "Part":
						ReadPart(xmlReader, cadDocIdHash, fingerprintCatalog, attributeIds);
					    break;

				    case "AssemblyOccurrence":
				    case "PartOccurrence":
				    case "GdtOccurrence":
				    case "SupplementalGeometryOccurrence":
					    // Occurrence attributes cannot be applied yet because their occurrences
					    // may not exist; they are buffered and applied after wiring.
					    ReadOccurrenceAttributeIntoBuffer(xmlReader, elementName, fingerprintCatalog, attributeIds);
					    break;

				    case "Version":
					    // Version is parsed with System.Version, and a malformed string throws. A
					    // file from the same or an older application version is accepted; only a
					    // newer one is rejected.
					    string versionText = xmlReader.ReadElementContentAsString();
					    Version = new Version(versionText);
					    // Check that this CGX file is compatible with the software version reading it
					    if (Version > ApplicationInfo.AppVersion)
					    {
						    throw new InvalidOperationException(string.Format("The cached geometry (CGX file) was created with a newer version of Selmevex Core and cannot be opened correctly with this version. Please use Selmevex Core version {0} or higher to open this project. CGX version:  {0}  Software Version:  {1}", Version, ApplicationInfo.AppVersion));
						}
					    break;

				    case "ImportExportReports":
					    ReadImportExportReports(xmlReader);
					    break;

				    case "OccurrenceOverrideColors":
					    ReadOccurrenceOverrideColors(xmlReader, fingerprintCatalog);
					    break;

				    case "TextHeightInMeters":
					    ReadTextHeightInMeters(xmlReader);
					    break;

				    case "Documents":
					    ReadDocuments(xmlReader, attributeIds);
					    break;
				    case "Files":
					    ReadFiles(xmlReader);
						break;
                }
		    }

		    // Wiring waits until all elements are read because references can point forward.
		    // WriteXml emits assemblies, then instances, then parts, so an instance is read before
		    // the part it references.
		    WireCadDocumentEntities(componentRefIdHash, instanceRefEntIdHash, instanceOriginalRefEntIdHash, cadDocIdHash);

		    // Make sure we're all caught up:
		    // loop through all parts and component occurrences, finding the occurrence sharables
		    foreach (ICadPart readPart in Parts)
			    readPart.ResolveOccurrencesSharables();

		    // now loop through all of the colors which needed to wait til after the instances and parts are read in
		    GiveOriginalAttributeValuesToOccurrences();
	    }

        /// <summary>
        /// Each buffered fingerprint is resolved to an entity and cast to ICadOccurrence, which
        /// throws if another entity type is found. Missing occurrences are logged and skipped, and
        /// each buffered value is applied in buffer order.
        /// </summary>
        private void GiveOriginalAttributeValuesToOccurrences()
        {
	        foreach (var kvp in occurrenceOriginalAttributeBuffer)
	        {
		        ICadOccurrence occurrence = (ICadOccurrence)FindHideableEntityByFingerprint(kvp.Key);

		        if (occurrence == null)
		        {
			        LoggingDocument.LogError("Could not set original values on occurrence because it could not be found by fingerprint:  " + kvp.Key);
		        }
		        else
		        {
			        foreach (var buffer in kvp.Value)
			        {
				        occurrence.SetOriginalValue(buffer.AttributeId, buffer.AttributeValue);
			        }
                }
	        }
        }

        private void ReadImportExportReports(XmlReader reader)
        {
            // ReadToDescendant moves to the first report, and the do/while visits each sibling.
            // Dictionary.Add throws if two reports share an ActionId.
            if (reader.ReadToDescendant("ImportExportReport"))
            {
                do
                {
                    ImportExportReport report = new ImportExportReport();
                    report.ReadXml(reader);
                    importExportReportsIndexedByActionId.Add(report.ActionId, report);
                } while (reader.ReadToNextSibling("ImportExportReport"));
            }
        }


        private void ReadPart(XmlReader xmlReader, IDictionary<int, ICadDagBase> cadDocIdHash,
	        IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
		    // The part's Id is known only after ReadXml, so it is mapped afterwards. A duplicate
		    // id is not mapped again but is still added through AddPart.
		    ICadPart part = new CadDocPart(this, null);
		    part.ReadXml(xmlReader, Version, fingerprintCatalog, attributeIds);

		    if (!cadDocIdHash.ContainsKey(part.Id))
			    cadDocIdHash.Add(part.Id, part);

		    AddPart(part);
        }

        private void ReadInstance(XmlReader xmlReader, IDictionary<int, ICadDagBase> cadDocIdHash,
	        IDictionary<int, int> instanceRefEntIdHash, IDictionary<int, int> instanceOriginalRefEntIdHash,
			IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
		    ICadInstance instance = new CadDocInstance(this);
		    // Both reference ids are read from attributes before instance.ReadXml advances the
		    // reader past the element start.
		    xmlReader.MoveToAttribute("referencedEntityId");
		    int refEntId = xmlReader.ReadContentAsInt();
		    xmlReader.MoveToAttribute("originalReferencedEntityId");
		    int originalRefEntId = xmlReader.ReadContentAsInt();
		    instance.ReadXml(xmlReader, Version, fingerprintCatalog, attributeIds);

		    // The raw ids are stored by instance id so WireCadDocumentEntities can later swap them
		    // for objects from cadDocIdHash.
		    if (!instanceRefEntIdHash.ContainsKey(instance.Id))
			    instanceRefEntIdHash.Add(instance.Id, refEntId);
		    if (!instanceOriginalRefEntIdHash.ContainsKey(instance.Id))
			    instanceOriginalRefEntIdHash.Add(instance.Id, originalRefEntId);
		    if (!cadDocIdHash.ContainsKey(instance.Id))
			    cadDocIdHash.Add(instance.Id, instance);

		    AddInstance(instance);
        }

        private void ReadAssembly(XmlReader xmlReader, ref bool isRootAssembly,
	        IDictionary<int, int[]> componentRefIdHash, IDictionary<int, ICadDagBase> cadDocIdHash,
	        IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
		    // RootAssembly is set before ReadXml, so the root is already in place while its own
		    // content is read.
		    CadDocAssembly assembly = new CadDocAssembly(this);

		    if (isRootAssembly)
		    {
			    RootAssembly = assembly;
		    }

		    xmlReader.MoveToAttribute("componentRefIds");
		    // The component reference ids are parsed into an int array before ReadXml moves the
		    // reader.
		    int[] componentIds = (int[])xmlReader.ReadContentAs(typeof(int[]), null);
		    assembly.ReadXml(xmlReader, Version, fingerprintCatalog, attributeIds);

		    // add the id of the assembly and the referenced component ids to the hash
		    if (!componentRefIdHash.ContainsKey(assembly.Id))
			    componentRefIdHash.Add(assembly.Id, componentIds);
		    if (!cadDocIdHash.ContainsKey(assembly.Id))
			    cadDocIdHash.Add(assembly.Id, assembly);

		    AddAssembly(assembly);

		    // Cleared only after the first assembly is fully read and registered.
		    if (isRootAssembly)
		    {
			    isRootAssembly = false;
		    }
        }

	    public void WriteXml(XmlWriter xmlWriter)
        {
	        ProgressTracker progressTracker;
	        // Uses the writer's tracker when it carries one; otherwise a local tracker takes the
	        // calls, and its progress is not passed back to the caller.
	        if (xmlWriter is XmlTextWriterWithProgress xmlTextWriterWithTracker)
	        {
		        progressTracker = xmlTextWriterWithTracker.ProgressTracker;
	        }
	        else
	        {
		        progressTracker = new ProgressTracker();
	        }

	        // One item per assembly, instance and part, plus one for the occurrence-attribute
	        // step. Example: 2 assemblies, 5 instances and 3 parts give 11. The fingerprint-only
	        // pass reports none, so items are not counted twice.
	        progressTracker.Init(allAssemblies.Count + allInstances.Count + allParts.Count + 1);

	        // Write out one pass to get fingerprint catalog concrete fingerprints and then another pass
	        // with just the catalog ids
	        WriteOptimizedFingerprintCatalog fingerprintCatalog = new WriteOptimizedFingerprintCatalog();

	        // Write out a file format/version
	        xmlWriter.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
	        xmlWriter.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");

	        // Version is written first, as the first element read back by ReadXml, so it is set
	        // before component elements are parsed.
	        xmlWriter.WriteElementString("Version", ApplicationInfo.AppVersionText);
	        xmlWriter.WriteStartElement("Product");

		    // The attribute id catalog is written before the fingerprint catalog, and the same id
		    // map serves both passes.
		    Dictionary<DynamicAttributeId, int> attributeIdToFormatIdMap = WriteAttributeIdCatalog(xmlWriter);
		    
		    // In this pass entities only register their fingerprints; everything written goes to a
		    // stream that is thrown away.
		    fingerprintCatalog.IsFingerprintOnlyPass = true;
		    using (var tempStream = new ThrowawayStream())
		    {
			    using (var throwawayXmlWriter = new XmlTextWriter(tempStream, System.Text.Encoding.Unicode))
			    {
				    WriteWorkspace(throwawayXmlWriter, fingerprintCatalog, attributeIdToFormatIdMap);
				    WriteAssembliesInstancesAndParts(throwawayXmlWriter, progressTracker, fingerprintCatalog, attributeIdToFormatIdMap);
				    WriteOccurrenceAttributes(throwawayXmlWriter, fingerprintCatalog, attributeIdToFormatIdMap);
				    WriteOccurrenceOverrideColors(throwawayXmlWriter, fingerprintCatalog);
				    WriteDocuments(throwawayXmlWriter, fingerprintCatalog, attributeIdToFormatIdMap);

				    // Stream is closed automatically because it was wrapped in a using() for the XmlTextWriter
			    }
		    }
			
			// Fingerprint catalog will have been filled in with a full pass
		    fingerprintCatalog.IsFingerprintOnlyPass = false;

		    // Disable adds to the catalog for the real pass
		    fingerprintCatalog.DisableAdd = true;

			//Write out the component catalog
		    xmlWriter.WriteStartElement("FingerprintCatalog");
			// The full catalog is written ahead of all content so the reader has every catalog id
			// before it meets a reference.
			fingerprintCatalog.WriteXml(xmlWriter);
		    xmlWriter.WriteEndElement();

		    // The real pass writes elements in the same order as the first pass, now using catalog
		    // ids.
		    WriteWorkspace(xmlWriter, fingerprintCatalog, attributeIdToFormatIdMap);
		    WriteAssembliesInstancesAndParts(xmlWriter, progressTracker, fingerprintCatalog, attributeIdToFormatIdMap);

			progressTracker.SetStatus("Writing occurrence attributes");
		    WriteOccurrenceAttributes(xmlWriter, fingerprintCatalog, attributeIdToFormatIdMap);
		    WriteOccurrenceOverrideColors(xmlWriter, fingerprintCatalog);
		    
		    // This is the extra item counted in the Init total.
		    progressTracker.FinishedItem();

		    progressTracker.SetStatus("Writing import/export reports");
            // Reports are written in dictionary value order; each holds its own ActionId, which
            // ReadImportExportReports uses as the key.
            xmlWriter.WriteStartElement("ImportExportReports");
		    foreach (ImportExportReport report in importExportReportsIndexedByActionId.Values)
		    {
			    report.WriteXml(xmlWriter);
		    }
            xmlWriter.WriteEndElement();
			
		    xmlWriter.WriteStartElement("TextHeightInMeters");
		    WriteTextHeightInMeters(xmlWriter);
		    xmlWriter.WriteEndElement();
		    
		    WriteDocuments(xmlWriter, fingerprintCatalog, attributeIdToFormatIdMap);
            // Files are written only in the real pass, not in the fingerprint-only pass.
            WriteFiles(xmlWriter, fingerprintCatalog);

            // Closes the Product element opened after Version.
            xmlWriter.WriteEndElement();

	        progressTracker.SetStatus("Finishing");
	    }

        private void ReadWorkspace(XmlReader reader, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
	        Workspace.ReadXml(reader, Version, fingerprintCatalog, attributeIds);
        }

        private void WriteWorkspace(XmlWriter writer,
	        WriteOptimizedFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap)
        {
	        // The map named attributeIdToOriginalValueMap here is the attributeIdToFormatIdMap
	        // built in WriteXml.
	        Workspace.WriteXml(writer, fingerprintCatalog, attributeIdToOriginalValueMap);
        }

        private void ReadDocuments(XmlReader xmlReader, AttributeIdAndType[] attributeIds)
        {
	        // CadDocDocument's static factory reads the element and creates documents owned by
	        // this document.
	        CadDocDocument.CreateDocumentsFromXml(this, xmlReader, attributeIds);
        }

        private void ReadFiles(XmlReader xmlReader)
        {
	        // CadDocFile's static factory reads the element and creates files owned by this
	        // document.
	        CadDocFile.CreateFilesFromXml(this, xmlReader);
        }

		// NOTE:  Don't do a DeepWrite, we will write all of our documents and then reference them via fingerprints
		private void WriteDocuments(XmlWriter xmlWriter, WriteOptimizedFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap)
        {
	        // One Documents element wraps every document; it is written empty when there are none.
	        xmlWriter.WriteStartElement("Documents");
	        foreach (ICadDocDocument doc in Documents)
	        {
		        doc.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
	        }
            xmlWriter.WriteEndElement();
        }

	    private void WriteFiles(XmlWriter xmlWriter, WriteOptimizedFingerprintCatalog fingerprintCatalog)
	    {
		    // Each file is cast to CadDocFile to reach its writer, so any other ICadDocFile
		    // implementation throws InvalidCastException.
		    xmlWriter.WriteStartElement("Files");
		    foreach (ICadDocFile file in Files)
		    {
			    ((CadDocFile)file).WriteXml(xmlWriter, fingerprintCatalog);
		    }

		    xmlWriter.WriteEndElement();
	    }

        private void WriteAssembliesInstancesAndParts(XmlWriter xmlWriter, ProgressTracker progressTracker,
	        WriteOptimizedFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> attributeIdToOriginalValueMap)
        {
	        // Both branches write assemblies, instances and parts in that order. Only the real
	        // pass reports status and progress, matching the Init count.
	        if (fingerprintCatalog.IsFingerprintOnlyPass)
	        {
		        foreach (ICadAssembly assy in Assemblies)
			        assy.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
		        foreach (ICadInstance inst in Instances)
			        inst.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
		        foreach (ICadPart part in Parts)
			        part.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
	        }
	        else
	        {
		        foreach (ICadAssembly assy in Assemblies)
		        {
                    progressTracker.SetStatus("Writing assembly '" + assy.PublishedName + "'");
			        assy.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
			        progressTracker.FinishedItem();
		        }

		        foreach (ICadInstance inst in Instances)
		        {
			        progressTracker.SetStatus("Writing instance '" + inst.PublishedName + "'");
			        inst.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
			        progressTracker.FinishedItem();
				}

		        foreach (ICadPart part in Parts)
		        {
			        progressTracker.SetStatus("Writing part '" + part.PublishedName + "'");
			        part.WriteXml(xmlWriter, fingerprintCatalog, attributeIdToOriginalValueMap);
			        progressTracker.FinishedItem();
		        }
	        }
        }
	    #endregion Xml Serialization
    }

}
