/*
 * Loads and maintains the CAD document's model of parts, assemblies, instances, occurrences and
 * attached documents. It resolves entities from core entity ids and fingerprints, and removes
 * everything one action created. It also creates and copies components and reads the whole
 * document from XML. Purge works in a fixed order: it clears the name index, removes dead
 * instances and components, then removes occurrences and imported attributes tagged with the
 * action. It then rebuilds the occurrence tree before dropping components, documents and
 * resources. ReadXml builds id maps while it streams elements, wires them together once the stream
 * ends, and applies buffered original occurrence attribute values last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Selmevex.Core.Component.Cad.Implementation.BRep;
using Selmevex.Core.Component.Cad.Implementation.Documents.Script;
using Selmevex.Core.Component.Cad.Implementation.DynamicObjectModel.Attributes;
using Selmevex.Core.Component.Cad.Implementation.Editing.Undo;
using Selmevex.Core.Component.Cad.Implementation.Fingerprints;
using Selmevex.Core.Component.Cad.Implementation.Utility;
using Selmevex.Core.Component.Cad.Interfaces.BRep;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Editing.Events;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Component.Cad.Interfaces.Sketching;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Logging.Documents;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.Applications;
using Selmevex.Core.Framework.Interfaces.Commands;
using Selmevex.Core.Framework.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Formats;
using Selmevex.Core.Framework.Interfaces.Utility;
using Cad=Selmevex.Core.Component.Cad;
using DocIFaces=Selmevex.Core.Component.Cad.Interfaces.Documents;


namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public partial class CadDocument : MarshalByRefObject, ICadDocument
    {
        #region public IEnumerable<ICadComponentOccurrence> FindEdgePartOccurrencesByCoreEntityId(CoreEntityId coreId)
        /// <summary>
        /// Only edge ids are accepted, and any other entity type throws. An empty breadcrumb means
        /// the id names a part directly, so every occurrence of that part is returned, or an empty
        /// list if no part has ParentId. Otherwise the breadcrumb is resolved as a path from the
        /// root occurrence, giving zero or one result.
        /// </summary>
        public IEnumerable<ICadComponentOccurrence> FindEdgePartOccurrencesByCoreEntityId(CoreEntityId coreId)
        {
            if (coreId.EntityType != EntityType.Edge)
                throw new Exception("Attempting FindEdgeByCoreEntityId with incorrect type: " + coreId.EntityType);

            List<ICadComponentOccurrence> results = new List<ICadComponentOccurrence>();

            if (coreId.OccurrenceBreadcrumb.Count == 0)
            {
                ICadPart part = PartById(coreId.ParentId);
                
                return part != null ? part.Occurrences : results;
            }

            // FindByPath walks the breadcrumb down from the root occurrence, so results holds at
            // most this one occurrence.
            ICadComponentOccurrence occurrence = RootOccurrence.FindByPath(coreId.OccurrenceBreadcrumb);

            if (occurrence != null)
                results.Add(occurrence);

            return results;
        }
        #endregion
       
        #region public ICadEntity FindEntityByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode)
        /// <summary>
        /// Part, assembly, instance and occurrence fingerprints hand the whole search to their
        /// finders, and those finders also set outCode. GDT, supplemental geometry, view and
        /// entity-id fingerprints only return on a hit. On a miss they fall through to the later
        /// checks and end with FailNoInformation. All of these type checks are skipped when there
        /// is no root assembly.
        /// </summary>
        public ICadEntity FindEntityByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode)
        {
            if (RootAssembly != null)
            {
                if (fingerprint is PartFingerprint)
                    return FindPartByFingerprint(fingerprint, out outCode);
                if (fingerprint is AssemblyFingerprint)
                    return FindAssemblyByFingerprint(fingerprint, out outCode);
                if (fingerprint is InstanceFingerprint)
                    return FindInstanceByFingerprint(fingerprint, out outCode);
                if (fingerprint is OccurrenceFingerprint)
                    return FindOccurrenceByFingerprint(fingerprint, out outCode);

                if (fingerprint is GdtFingerprint || fingerprint is GdtOccurrenceFingerprint)
                {
                    ICadEntity gdt = FindGdtByFingerprint(fingerprint);
                    if (gdt != null)
                    {
                        outCode = EFingerprintMatchCodes.ExactMatch;
                        return gdt;
                    }
                }

                if (fingerprint is SupplementalGeometryFingerprint || fingerprint is SupplementalGeometryOccurrenceFingerprint)
                {
                    ICadEntity supp = FindSupplementalGeometryByFingerprint(fingerprint);
                    if (supp != null)
                    {
                        outCode = EFingerprintMatchCodes.ExactMatch;
                        return supp;
                    }
                }

                if (fingerprint is ViewFingerprint || fingerprint is ViewOccurrenceFingerprint)
                {
                    ICadEntity view = FindViewByFingerprint(fingerprint);
                    if (view != null)
                    {
                        outCode = EFingerprintMatchCodes.ExactMatch;
                        return view;
                    }
                }

                if (fingerprint is EntityIdFingerprint)
                {
                    ICadEntity en = FindEntityByCoreEntityId((fingerprint as EntityIdFingerprint).EntityId);
                    if (en != null)
                    {
                        outCode = EFingerprintMatchCodes.ExactMatch;
                        return en;
                    }
                }
            }

            // Checked outside the root-assembly block, so a workspace fingerprint always matches,
            // even in a document with no root assembly.
            if (fingerprint is WorkspaceFingerprint)
            {
                outCode = EFingerprintMatchCodes.ExactMatch;
                return Workspace;
            }

            // Document and page lookups need exactly one hit. No match or several equal matches
            // both fall through to FailNoInformation.
            if (DocumentCount > 0)
            {
                if (fingerprint is DocumentFingerprint)
                {
                    IList<ICadDocDocument> docResult = documents.FindByFingerprint(fingerprint);

                    if (docResult.Count == 1)
                    {
                        outCode = EFingerprintMatchCodes.ExactMatch;
                        return docResult[0];
                    }
                }

                if (fingerprint is DocumentPageFingerprint)
                {
                    var pages =
                        from dp in DocumentPages
                        where dp.Fingerprint.Equals(fingerprint)
                        select dp;

                    // The query is deferred, so each ToArray call runs the filter over
                    // DocumentPages again.
                    if (pages.ToArray().Length == 1)
                    {
                        outCode = EFingerprintMatchCodes.ExactMatch;
                        return pages.ToArray()[0];
                    }
                }
            }

            // Reached when no branch matched, including when a type-specific search returned null.
            outCode = EFingerprintMatchCodes.FailNoInformation;
            return null;
        }
        #endregion

        #region public void Purge(IList<ICadEntity> deadEntities, int actionIdHint)
        /// <summary>
        /// Removes the listed dead entities and everything tagged with actionIdHint. The occurrence
        /// tree is rebuilt after occurrences are removed and before parts and assemblies are
        /// dropped. Resources for the action are purged last.
        /// </summary>
        public void Purge(IList<ICadEntity> deadEntities, int actionIdHint)
        {
            // Any cached / fast-indexed objects should be invalidated first.
            ClearFastNameIndex();

            // Instances under the DAG root that carry this action id are removed before the
            // per-entity pass below.
            if (rootDagAssembly != null)
                rootDagAssembly.PurgeInstancesWithActionId(actionIdHint);

            // Drops the format id recorded for this action, so it is no longer looked up for an
            // action that has been purged.
            actionIdToFormatIdMap.Remove(actionIdHint);

            // Instances, DAG components and GDT annotations each take their own removal path. An
            // entity of any other type in the list is ignored.
            foreach (ICadEntity deadEntity in deadEntities)
            {
                if (deadEntity is ICadInstance)
                {
                    PurgeInstance(deadEntity as ICadInstance);
                }
                else if (deadEntity is ICadDagComponent)
                {
                    PurgeComponent(deadEntity as ICadDagComponent);
                }
                else if (deadEntity is ICadGdtAnnotation)
                {
                    (deadEntity as ICadGdtAnnotation).OwnerComponent.RemoveGdt(deadEntity as ICadGdtAnnotation);
                }
            }

            // Iterates over a snapshot because RemoveOccurrence works on the same document state.
            // The root occurrence is kept even when its ActionId equals actionIdHint.
            foreach (ICadComponentOccurrence occurrence in new List<ICadComponentOccurrence>(allComponentOccurrences))
            {
                if (occurrence != RootOccurrence && occurrence.ActionId == actionIdHint)
                    RemoveOccurrence(occurrence);
            }

            foreach (DynamicAttributeId attrId in Workspace.GetImportedAttributeIdsWithActionId(actionIdHint))
                Workspace.RemoveImportedAttribute(attrId);

            // Rebuilt here so the tree reflects the removed occurrences before the components they
            // pointed to are removed below.
            RebuildOccurrenceTree();

            // We can't use deadEntities for this, because only "leaf" components get added to the dead entities
            // when an occurrence is purged.
            foreach (ICadDagComponent deadComponent in Components.Where(c => c.ActionId == actionIdHint).ToList())
            {
                // A component that is not a part is cast to ICadAssembly, so a component of any
                // third kind would throw InvalidCastException here.
                ICadPart deadPart = deadComponent as ICadPart;

                if (deadPart != null)
                    RemovePart(deadPart);
                else
                    RemoveAssembly((ICadAssembly)deadComponent);
            }

            // ToArray snapshots the matches because RemoveById changes documents during the loop.
            // One fingerprint-change event is sent per removed document, before that document is
            // disposed.
            foreach (var document in documents.Where(d => d.ActionId == actionIdHint).ToArray())
            {
                documents.RemoveById(document.Id);

                SendBrokeredEvent(BrokeredEventType.DocumentFingerprintsChanged, null);
                document.Dispose();
            }

            // Purge any resource associated with the ActionId (really with EntityId, but we can't obtain
            // EntityId in this scenario so we're using ActionId as a proxy for EntityId).
            GetProduct().ResourceManager.Purge(actionIdHint);
        }

        /// <summary>
        /// Depth first: every instance inside the referenced assembly is purged before the instance
        /// itself is removed from the document and from its container. An instance placed in
        /// several assemblies' trees through a shared referenced assembly loses those children for
        /// all of them.
        /// </summary>
        private void PurgeInstance(ICadInstance deadInstance)
        {
            if (deadInstance.ReferencedAssembly != null)
            {
                // The children are copied first because the recursive calls call RemoveInstance on
                // container assemblies, which can change the Instances collection being walked.
                List<ICadInstance> childInstances = new List<ICadInstance>();
                childInstances.AddRange(deadInstance.ReferencedAssembly.Instances);

                foreach (ICadInstance childInstance in childInstances)
                {
                    PurgeInstance(childInstance);
                }
            }

            RemoveInstance(deadInstance);

            // Read after RemoveInstance, so the instance must still report its container at this
            // point for it to be detached below.
            ICadAssembly containerAssembly = deadInstance.ContainerAssembly;

            if (containerAssembly != null)
            {
                containerAssembly.RemoveInstance(deadInstance);
            }
        }

        /// <summary>
        /// Purges every instance whose ReferencedEntity is this component. The snapshot of
        /// allInstances keeps the loop stable while PurgeInstance removes instances from the
        /// document.
        /// </summary>
        private void PurgeComponent(ICadDagComponent deadComponent)
        {
            foreach (ICadInstance deadInstance in new List<ICadInstance>(allInstances))
            {
                if (deadInstance.ReferencedEntity == deadComponent)
                    PurgeInstance(deadInstance);
            }
        }
        #endregion

        #region public void RemoveAssembly(ICadAssembly assembly)
        /// <summary>
        /// Unregisters the assembly, then removes the GDT annotations and supplemental geometry it
        /// owns, and fires the removal event with its id last. Its instances are not touched here.
        /// </summary>
        public void RemoveAssembly(ICadAssembly assembly)
        {
            ClearFastNameIndex();

            allAssemblies.RemoveById(assembly.Id);

            foreach (DocIFaces.ICadGdtAnnotation gdt in assembly.GdtAnnotations)
            {
                RemoveGdt(gdt);
            }

            foreach (DocIFaces.ICadSupplementalGeometry supp in assembly.SupplementalGeometry)
            {
                RemoveSupplementalGeometry(supp);
            }

            FireDagEntityRemoved(assembly.Id);
        }
        #endregion

        #region public List<ICadEntity> OccurrencesWithName(string name)
        /// <summary>
        /// Linear scan using exact, case-sensitive string equality. It returns a new list, which is
        /// empty when no occurrence has the name.
        /// </summary>
        public List<ICadEntity> OccurrencesWithName(string name)
        {
            return (from occurrence in Occurrences
                    where occurrence.Name == name
                    select occurrence).Cast<ICadEntity>().ToList();
        }
        #endregion

        #region private static ICadEntity ResolveNamesAndSignatures(IDictionary<int, ICadEntity> nameCandidates, string extractedName, int nameIndex, IList<ICadEntity> signatureCandidates, out EFingerprintMatchCodes outCode)
        /// <summary>
        /// Picks one entity from two candidate sets: nameCandidates keyed by name index and
        /// signatureCandidates. GUID-based names match by name alone. Otherwise, empty sets give
        /// FailNoInformation, and a single name and single signature agree if they are the same
        /// object or share the name. With only signatures or only names, a unique candidate is
        /// accepted under weaker codes. With both sets, the result depends on their intersection.
        /// </summary>
        private static ICadEntity ResolveNamesAndSignatures(IDictionary<int, ICadEntity> nameCandidates, string extractedName, int nameIndex, IList<ICadEntity> signatureCandidates, out EFingerprintMatchCodes outCode)
        {
            ICadEntity matchedEntity = null;
            outCode = EFingerprintMatchCodes.FailNoInformation;

            // A GUID-based name is trusted on its own. The first name candidate whose Name equals
            // it is an ExactMatch and signatures are ignored. If no candidate has the name, the
            // result is null with FailNoInformation.
            if (IsGuidBasedName(extractedName))
            {
                if (outCode == EFingerprintMatchCodes.FailNoInformation)
                {
                    foreach (var kvp in nameCandidates)
                    {
                        if (kvp.Value.Name.Equals(extractedName))
                        {
                            outCode = EFingerprintMatchCodes.ExactMatch;
                            matchedEntity = kvp.Value;
                            break;
                        }
                    }
                }
            }

            else if (signatureCandidates.Count == 0 && nameCandidates.Count == 0)
            {
                outCode = EFingerprintMatchCodes.FailNoInformation;
            }

            else if (nameCandidates.Count == 1 && signatureCandidates.Count == 1)
            {
                // As long as the only nameCandidate is the signatureCandidate, we can treat it as exact.
                if (nameCandidates.Values.First() == signatureCandidates[0] || signatureCandidates[0].Name == extractedName)
                {
                    outCode = EFingerprintMatchCodes.ExactMatch;
                    matchedEntity = signatureCandidates[0];
                }
                else
                {
                    outCode = EFingerprintMatchCodes.FailNoMatch;
                }
            }
            else if (nameCandidates.Count == 0)
            {
                // No name candidates: a lone signature candidate is taken under its own code. Two
                // or more signature candidates are uncertain and return null.
                if (signatureCandidates.Count == 1)
                {
                    outCode = EFingerprintMatchCodes.ExactMatchViaSignatureDueToMatchOnName;
                    matchedEntity = signatureCandidates[0];
                }
                else
                {
                    outCode = EFingerprintMatchCodes.SignatureUncertainAfterNameMatchAttempt;
                }
            }
            else if (signatureCandidates.Count == 0)
            {
                // No signature candidates: a lone name candidate is taken. Among several, only the
                // one stored under nameIndex is taken, and if that key is missing the result is
                // uncertain.
                if (nameCandidates.Count == 1)
                {
                    outCode = EFingerprintMatchCodes.AncestorMatchViaNameCandidateOnly;
                    matchedEntity = nameCandidates.Values.First();
                }
                else if (nameCandidates.ContainsKey(nameIndex))
                {
                    outCode = EFingerprintMatchCodes.AncestorMatchViaNameCandidateOnly;
                    matchedEntity = nameCandidates[nameIndex];
                }
                else
                {
                    outCode = EFingerprintMatchCodes.SignatureUncertainAfterNameMatchAttempt;
                }
            }
            else if (signatureCandidates.Count > 0 && nameCandidates.Count > 0)
            {
                // Counts name candidates that also appear among the signatures, and a hit at
                // nameIndex settles the match. Example: names {0:A, 1:B, 2:C}, signatures [B, C],
                // nameIndex 2. A is skipped, B makes the count 1, and C makes it 2 but its key is
                // 2, so the count resets to 1 and C is an ExactMatch. With nameIndex 5 the count
                // stays 2, which is uncertain and returns null.
                int intersectionCount = 0;

                foreach (var kvp in nameCandidates)
                {
                    if (signatureCandidates.Contains(kvp.Value))
                    {
                        intersectionCount++;
                        matchedEntity = kvp.Value;

                        if (kvp.Key == nameIndex)
                        {
                            intersectionCount = 1;
                            break;
                        }
                    }
                }

                if (intersectionCount == 1)
                {
                    outCode = EFingerprintMatchCodes.ExactMatch;
                }
                else if (intersectionCount == 0)
                {
                    outCode = EFingerprintMatchCodes.FailNoMatch;
                    matchedEntity = null;
                }
                else if (intersectionCount > 1)
                {
                    outCode = EFingerprintMatchCodes.SignatureUncertainAfterNameMatchAttempt;
                    matchedEntity = null;
                }
            }

            return matchedEntity;
        }
        #endregion

        /// <summary>
        /// True when the name is longer than 32 characters and the character just before the last
        /// 32 is a dot. Example: "Bracket." followed by 32 characters has length 40, dotPosition =
        /// 40 - 32 - 1 = 7, and name[7] is '.'. Only the dot is checked, not the trailing
        /// characters. A null name throws on Length.
        /// </summary>
        private static bool IsGuidBasedName(string extractedName)
        {
            if (extractedName.Length > 32)
            {
                int guidLength = 32;
                int dotPosition = extractedName.Length - guidLength - 1;

                if (extractedName[dotPosition] == '.')
                    return true;
            }

            return false;
        }

        #region public INamedView CreateNamedView(string name, RenderMode renderMode, int creatingActionId, bool isShowMode, ICadDagComponent ownerComponent)
        /// <summary>
        /// Only constructs the view bound to this document and its owner component. No collection
        /// here registers it.
        /// </summary>
        public INamedView CreateNamedView(string name, RenderMode renderMode, int creatingActionId, bool isShowMode, ICadDagComponent ownerComponent)
        {
            return new NamedView(name, renderMode, creatingActionId, isShowMode, this, ownerComponent);
        }

        #endregion

        #region public ICadPart CreateCadPart()
        public ICadPart CreateCadPart()
        {
            return CreateCadPart(null);
        }
        #endregion

        #region public ICadPart CreateCadPart(int? id)
        /// <summary>
        /// The id is handed to the part constructor, and the parameterless overload passes null.
        /// The new part is registered through AddPart before it is returned.
        /// </summary>
        public ICadPart CreateCadPart(int? id)
        {
            ICadPart cadPart = new CadDocPart(this, id);

            AddPart(cadPart);

            return cadPart;
        }
        #endregion

        #region public ICadAssembly CreateRootAssembly()
        /// <summary>
        /// Only one root assembly may exist, and a second call throws. The new assembly is
        /// registered by CreateCadAssembly and set as root before it is renamed and published.
        /// </summary>
        public ICadAssembly CreateRootAssembly()
        {
            if (RootAssembly != null)
                throw new Exception("Root assembly already exists");

            var newAssembly = CreateCadAssembly();
            RootAssembly = newAssembly;
            RootAssembly.ForceSetNameToBeRoot();
            RootAssembly.PublishedName = RootAssemblyPublishedName;

            return RootAssembly;
        }
        #endregion
        
        #region public ICadAssembly CreateCadAssembly()
        public ICadAssembly CreateCadAssembly()
        {
            ICadAssembly cadAssembly = new CadDocAssembly(this);

            AddAssembly(cadAssembly);

            return cadAssembly;
        }
        #endregion

        #region public ICadInstance CreateCadInstance()
        public ICadInstance CreateCadInstance()
        {
            ICadInstance cadInstance = new CadDocInstance(this);

            AddInstance(cadInstance);

            return cadInstance;
        }
        #endregion

        #region public ICadPart CopyCadPart(ICadPart sourcePart, string newName, string newPublishedName, int newActionId, bool copyAll)
        /// <summary>
        /// Deep-copies the source part into this document under the new names and action id, then
        /// registers the copy.
        /// </summary>
        public ICadPart CopyCadPart(ICadPart sourcePart, string newName, string newPublishedName, int newActionId, bool copyAll)
        {
            var newPart = sourcePart.DeepCopy(this, false, newName, newPublishedName, newActionId, false, copyAll) as ICadPart;
            AddPart(newPart);
            return newPart;
        }
        #endregion

        #region public ICadAssembly CopyOriginalAssembly(ICadAssembly assembly, bool copyAll)
        /// <summary>
        /// The copy's instances are rebuilt from the source's OriginalInstances, not its current
        /// ones. Each copied instance is registered in this document and added to the new assembly,
        /// and that set then also becomes the copy's original instances.
        /// </summary>
        public ICadAssembly CopyOriginalAssembly(ICadAssembly sourceAssembly, bool copyAll)
        {
            var newAssembly = sourceAssembly.DeepCopy(this, false, false, copyAll) as ICadAssembly;
            AddAssembly(newAssembly);
            // Clears whatever instances DeepCopy carried over, so only the fresh copies added
            // below remain.
            newAssembly.ClearInstances();

            foreach (var instance in sourceAssembly.OriginalInstances)
            {
                var newInstance = CopyCadInstance(instance);
                newAssembly.AddInstance(newInstance);
            }

            newAssembly.OverwriteOriginalInstancesWithCurrentInstances();
            
            return newAssembly;
        }
        #endregion
        #region private ICadInstance CopyCadInstance()
        /// <summary>
        /// Deep-copies one instance and registers it with the document. Attaching it to an assembly
        /// is left to the caller.
        /// </summary>
        private ICadInstance CopyCadInstance(ICadInstance sourceInstance)
        {
            var newInstance = sourceInstance.DeepCopy(this) as ICadInstance;
            AddInstance(newInstance);
            return newInstance;
        }
        #endregion

        #region IXmlSerializable
        #region public XmlSchema GetSchema()
        /// <summary>
        /// Returns null, as IXmlSerializable implementations normally do, so no schema is supplied.
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }
        #endregion

        #region public void ReadXml(XmlReader reader)
        /// <summary>
        /// Streams top-level elements and dispatches on each name, skipping end elements and
        /// ignoring unknown names. The fingerprint catalog, attribute id catalog and Version must
        /// come before the elements that use them, because those readers get the values as they
        /// stand then, and attributeIds stays null until its catalog is read. Cross-references are
        /// only collected into the id maps and resolved after the stream ends.
        /// </summary>
        public void ReadXml(XmlReader xmlReader)
        {
            ReadOptimizedFingerprintCatalog fingerprintCatalog = new ReadOptimizedFingerprintCatalog();
            // Reset so that a stream without a Version element leaves version null for the part
            // and assembly readers.
            version = null;
            Dictionary<int, int[]> componentToChildIds = new Dictionary<int, int[]>();
            Dictionary<int, int> assemblyToInstanceId = new Dictionary<int, int>();
            Dictionary<int, int> instanceToReferencedId = new Dictionary<int, int>();
            Dictionary<int, ICadDagBase> cadDocIdHash = new Dictionary<int, ICadDagBase>();
            // Passed by reference so each ReadAssembly call can update it for the assemblies read
            // after it.
            bool canUseNewIndexFormat = true;
            AttributeIdAndType[] attributeIds = null;

            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.EndElement)
                    continue;

                string elementName = xmlReader.Name;

                switch (elementName)
                {
                    case "FingerprintCatalog":
                        fingerprintCatalog.ReadXml(xmlReader);
                        break;
                    case "AttributeIdCatalog":
                        attributeIds = ReadAttributeIdCatalog(xmlReader);
                        break;
                    case "Workspace":
                        ReadWorkspace(xmlReader, fingerprintCatalog, attributeIds);
                        break;
                    case "Assembly":
                        ReadAssembly(xmlReader, ref canUseNewIndexFormat, componentToChildIds, cadDocIdHash, fingerprintCatalog, attributeIds);
                        break;
                    case "Instance":
                        ReadInstance(xmlReader, cadDocIdHash, assemblyToInstanceId, instanceToReferencedId, fingerprintCatalog, attributeIds);
                        break;
                    case "Part":
                        ReadPart(xmlReader, cadDocIdHash, fingerprintCatalog, attributeIds);
                        break;
                    case "PartOccurrence":
                    case "AssemblyOccurrence":
                    case "GdtOccurrence":
                    case "SupplementalGeometryOccurrence":
                        ReadOccurrenceAttributeIntoBuffer(xmlReader, elementName, fingerprintCatalog, attributeIds);
                        break;
                    case "Version":
                        // A malformed version string throws from the Version constructor. A
                        // version newer than the running application is rejected, while equal or
                        // older versions load.
                        string versionString = xmlReader.ReadElementContentAsString();
                        version = new Version(versionString);

                        if (version > ApplicationInfo.AppVersion)
                            throw new InvalidOperationException(string.Format("The cached geometry (CGX file) was created with a newer version of Selmevex Core and cannot be opened correctly with this version. Please use Selmevex Core version {0} or higher to open this project. CGX version:  {0}  Software Version:  {1}", version, ApplicationInfo.AppVersion));
                        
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
                    case "Resources":
                        resourceManager.ReadXml(xmlReader);
                        break;
                    case "Documents":
                        ReadDocuments(xmlReader, attributeIds);
                        break;
                }
            }

            // Links components to children, assemblies to instances and instances to referenced
            // entities. It uses the ids gathered during the stream, which is why it waits until
            // every element has been read.
            WireCadDocumentEntities(componentToChildIds, assemblyToInstanceId, instanceToReferencedId, cadDocIdHash);

            // Sharables are resolved only after wiring, once the parts' occurrences are connected.
            foreach (var part in Parts)
                part.ResolveOccurrencesSharables();

            // Runs last so the fingerprint lookups see the fully wired document.
            GiveOriginalAttributeValuesToOccurrences();
        }

        /// <summary>
        /// Each buffer entry maps an occurrence fingerprint to the attribute id and value pairs
        /// read for it. An occurrence that cannot be found is logged and skipped rather than
        /// failing the load. A found entity that is not an ICadOccurrence would fail the cast.
        /// </summary>
        private void GiveOriginalAttributeValuesToOccurrences()
        {
            foreach (var kvp in occurrenceOriginalAttributeBuffer)
            {
                var entity = (ICadOccurrence)FindHideableEntityByFingerprint(kvp.Key);

                if (entity == null)
                {
                    LoggingDocument.LogError("Could not set original values on occurrence because it could not be found by fingerprint:  " + kvp.Key);
                    continue;
                }

                foreach (var kvp2 in kvp.Value)
                {
                    entity.SetOriginalValue(kvp2.AttributeId, kvp2.AttributeValue);
                }
            }
        }

        /// <summary>
        /// Reads every ImportExportReport child and indexes it by its ActionId. An empty container
        /// adds nothing because ReadToDescendant returns false.
        /// </summary>
        private void ReadImportExportReports(XmlReader reader)
        {
            if (reader.ReadToDescendant("ImportExportReport"))
            {
                do
                {
                    var report = new ImportExportReport();
                    report.ReadXml(reader);
                    importExportReportsIndexedByActionId.Add(report.ActionId, report);
                } while (reader.ReadToNextSibling("ImportExportReport"));
            }
        }

        /// <summary>
        /// The part is built with no id and takes its Id from the XML. Only the first part seen
        /// with a given id enters cadDocIdHash for wiring, but each part read is still added to the
        /// document.
        /// </summary>
        private void ReadPart(XmlReader xmlReader, IDictionary<int, ICadDagBase> cadDocIdHash, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            ICadPart part = new CadDocPart(this, null);
            part.ReadXml(xmlReader, version, fingerprintCatalog, attributeIds);

            if (!cadDocIdHash.ContainsKey(part.Id))
                cadDocIdHash.Add(part.Id, part);

            AddPart(part);
        }
        #endregion
        #endregion
    }
}
