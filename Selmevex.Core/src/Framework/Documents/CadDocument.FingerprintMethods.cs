namespace Selmevex.Core.Framework.Documents
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Collections;
    using System.Xml.Serialization;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Framework.Utility.Math;
    using Selmevex.Core.Framework.Formats;
    using Selmevex.Core.Framework.Preferences;
    using Selmevex.Core.Framework.Applications;
    using Selmevex.Core.Framework.DynamicObjectModel;
    using Selmevex.Core.Framework.Fingerprints;


    public partial class CadDocument : MarshalByRefObject, ICadDocument, IDocument, IDisposable, ICadProduct, IHideableEntityProvider, IFastEntityProvider, IXmlSerializable
    {
        /// <summary>
        /// Get old advanced name candidate.
        /// </summary>
        /// <param name="fp">the component fingerprint.</param>
        private ProEngineerAdvancedNameCandidateType GetOldProEngineerAdvancedNameCandidateType(ComponentFingerprint fp)
        {
            FormatId formatId;
            // An action id with no recorded format leaves formatId at its default value, and the
            // checks below then treat that action as not coming from the ProEngineer advanced
            // format.
            this.actionIdToFormatIdMap.TryGetValue(fp.ActionId, out formatId);
            if (formatId != FormatIds.ProEngineerAdvancedFileFormat)
            {
                return ProEngineerAdvancedNameCandidateType.None;
            }

            // AfX denotes a feature instance name.
            if (OldProEngineerAdvancedNameSuffixRegex.IsMatch(fp.Name))
            {
                return ProEngineerAdvancedNameCandidateType.AfX;
            }

            // .asm name on the main assembly instance is known to be unreliable
            if (fp is AssemblyFingerprint && !fp.Name.EndsWith(".asm"))
            {
                return ProEngineerAdvancedNameCandidateType.Asm;
            }

            return ProEngineerAdvancedNameCandidateType.None;
        }

        /// <summary>
        /// Return the instance by a unique name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public CadDocInstance FindInstanceByNameUnique(String name)
        {
            CadDocInstance instance = null;
            int iCount = 0;
            foreach (ICadInstance i in this.Instances)
            {
                if (i.Name == name)
                {
                    instance = (CadDocInstance)i;
                    iCount++;
                }
            }

            // Exactly one match returns that instance, no match returns the initial null, and two
            // or more equal names also return null so a caller never gets an arbitrary one of
            // several.
            return iCount > 1 ? null : instance;
        }


        /// <summary>
        /// Gets the instance by public name. Null is returned if
        /// no or two or more instances exist with the same public
        /// name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ICadInstance InstanceByPublishedNameUnique(String name)
        {
            ICadInstance instance = null;
            int iCount = 0;
            foreach (ICadInstance i in this.Instances)
            {
                if (i.PublishedName == name)
                {
                    instance = i;
                    iCount++;
                }
            }

            // One match returns the instance; none or several return null, as the summary states.
            return iCount > 1 ? null : instance;
        }

        /// <summary>
        /// Gets the instance matching the fingerprint.
        /// </summary>
        /// <returns>
        /// Returns a match or null if no matches are found
        /// </returns>
        public ICadInstance FindInstanceByFingerprint(ICoreFingerprint fingerprint)
        {
            EFingerprintMatchCodes outCode;
            return this.FindInstanceByFingerprint(fingerprint, out outCode);
        }

        /// <summary>
        /// Find the instance by the fingerprint.
        /// </summary>
        /// <param name="dualFingerprint">the instance fingerprint</param>
        /// <param name="outCode">the match code</param>
        /// <returns>The found instance</returns>
        public ICadInstance FindInstanceByFingerprint(ICoreFingerprint dualFingerprint, out EFingerprintMatchCodes outCode)
        {
            // The cast throws InvalidCastException when the argument is not an
            // InstanceFingerprint, so only instance fingerprints may be passed here.
            InstanceFingerprint fingerprint = (InstanceFingerprint)dualFingerprint;

            ICadInstance instance;

            // If the fingerprint provides ids, try the id-based path first.
            // If this is adequate, don't bother with more expensive tests.

            if (fingerprint.EntityId.HasValue)
            {
                // An id that is present but no longer resolves falls through to the heuristics
                // instead of failing.
                instance = this.InstanceById(fingerprint.EntityId.Value);
                if (instance != null)
                {
                    outCode = EFingerprintMatchCodes.ExactMatch;
                    return instance;
                }
            }

            // Id-based path didn't resolve.  Go with heuristics. If we have a source CAD-ID,
            // try to find a matching instance within the contextual assembly.

            if (fingerprint.SourceCadId.HasValue)
            {
                ICadAssembly assemblyInstance;

                // With no owner trails, the source CAD-ID is looked up in the root assembly.
                if (fingerprint.OwnerAssemblyTrails == null)
                {
                    assemblyInstance = this.RootAssembly;
                }
                else
                {
                    assemblyInstance = this.FindComponentBySourceCadIdTrails(fingerprint.OwnerAssemblyTrails, fingerprint.ActionId) as ICadAssembly;
                }

                // A trail that does not resolve to an assembly skips this step, and the search
                // goes on to the document-wide match.
                if (assemblyInstance != null)
                {
                    instance = assemblyInstance.FindInstanceBySourceCadId(fingerprint.ActionId, fingerprint.SourceCadId.Value);
                    if (instance != null)
                    {
                        outCode = EFingerprintMatchCodes.ExactMatch;
                        return instance;
                    }
                }
            }

            // Time to look at everything in the entire document.  Start by attempting to
            // match the full DagEntityFingerprint.  In *most* cases we'll end up here
            // instead and track down the Component with which this instance is associated.  We
            // will need it later to restrict the list of instances to those that share the
            // same Component.

            IList<ICadInstance> fullCandidateMatches = this.allInstances.FindByFingerprint(fingerprint);

            // Only a single full match is accepted here. Zero or several matches fall through to
            // the component-restricted search below.
            if (fullCandidateMatches.Count == 1)
            {
                outCode = EFingerprintMatchCodes.ExactMatch;
                return fullCandidateMatches[0];
            }

            // Try to find the matching Component for the fingerprint.  If can't find a Component for
            // this fingerprint, we certainly won't find an instance for this fingerprint.

            ICadDagComponent cadComponent = this.FindEntityByFingerprint(fingerprint.ComponentFingerprint, out outCode) as ICadDagComponent;
            // Without a component there is nothing to restrict instances to, so the search ends
            // here with the NoMatch code already set in outCode.
            if (cadComponent == null || EFingerprintMatchCodes.NoMatch == outCode)
            {
                return null;
            }

            // If entity (Component) match wasn't perfect, download the outCode so it can affect the
            // final return value.  We'll return the EntityMatch value instead if it's worse.

            bool entityMatchCode = (outCode == EFingerprintMatchCodes.PartialMatch ||
                                    outCode == EFingerprintMatchCodes.NameMatch);

            // Time do a brute-force search for instances that are (or were before
            // some unsuccessful DAG changes) associated with the fingerprint's
            // Component reference.

            IEnumerable<ICadInstance> entityInstances = this.allInstances;

            // A GUID-based name is searched across all instances. Any other name is limited to
            // instances reached through occurrences of the matched component.
            if (IsGuidBasedName(fingerprint.Name) == false)
            {
                entityInstances = this.InstancesWithReferenceComponent(cadComponent);
            }

            Dictionary<int, ICadEntity> nameMatches;
            List<ICadEntity> signatureMatches;

            // Collect the entities whose names or signatures match the fingerprint

            this.GetEntityListsMatchingNamesAndSignatures(entityInstances, fingerprint, out nameMatches, out signatureMatches);

            // Using the match lists, try to find the best match.

            ICadInstance foundInstance = (ICadInstance)ResolveNamesAndSignatures(nameMatches, fingerprint.Name, fingerprint.NameIndex, signatureMatches, out outCode);

            // If the entity match for the fingerprint was weaker than a perfect match, return that result.

            if (outCode == EFingerprintMatchCodes.ExactMatch && entityMatchCode)
            {
                outCode = EFingerprintMatchCodes.EntityMatch;
            }

            // Return any instance we found (null if not found)

            return foundInstance;
        }


        #region Helper functions added for refactored FindInstanceByFingerprint implementation


        /// <summary>
        /// Returns instances associated with a Component.
        /// </summary>
        /// <param name="component">
        /// The Component by which to filter the instances.
        /// </param>
        /// <returns>
        /// Enumerable of instances referencing the specified Component
        /// </returns>
        private IEnumerable<ICadInstance> InstancesWithReferenceComponent(ICadDagComponent component)
        {
            List<ICadInstance> tempResults = new List<ICadInstance>();

            // The root DAG assembly yields an empty list, so fingerprints resolving to it find no
            // instances by name or signature.
            if (component != this.rootDagAssembly)
            {
                foreach (ICadComponentOccurrence occ in component.Occurrences)
                {
                    // Several occurrences can share one instance, so duplicates are dropped.
                    // Contains is a linear scan, so this is quadratic in the occurrence count.
                    if (!tempResults.Contains(occ.Instance))
                    {
                        tempResults.Add(occ.Instance);
                    }
                }
            }

            // The list is wrapped read-only so callers cannot add to the filtered set.
            return tempResults.AsReadOnly();
        }

        /// <summary>
        /// Given a list of Entities, return a list of those that match the fingerprint's name
        /// and/or signature.
        /// </summary>
        /// <param name="entityCollection">
        /// The collection of CadDagBase-derived entities to filter.
        /// </param>
        /// <param name="fingerprint">
        /// The fingerprint by which to filter the entities.
        /// </param>
        /// <param name="nameMatches">
        /// The entities in 'entityCollection' that match the name from the fingerprint.
        /// If no entities are found, 'nameMatches' will be set to null.  If multiple
        /// entities are found, they will be keyed by NameIndex otherwise they will be
        /// keyed by -1.
        /// </param>
        /// <param name="signatureMatches">
        /// The entities in 'entityCollection' that match the GeometricSignature from the fingerprint.
        /// </param>
        private void GetEntityListsMatchingNamesAndSignatures(IEnumerable entityCollection, DagEntityFingerprint fingerprint, out Dictionary<int, ICadEntity> nameMatches, out List<ICadEntity> signatureMatches)
        {
            nameMatches = new Dictionary<int, ICadEntity>();
            signatureMatches = new List<ICadEntity>();

            int actionId = fingerprint.ActionId;

            // Filter the list of all entities to find those matching the name or signature.

            foreach (ICadDagBase e in entityCollection)
            {
                int entityActionId = e.ActionId;

                // An action id of -1 on either the fingerprint or the entity acts as a wildcard.
                // For example, fingerprint 5 against entity -1 passes, and 5 against 6 does not.
                if ((actionId == -1 || entityActionId == -1 || entityActionId == actionId))
                {
                    // One entity can land in both lists when its name and signature both match.
                    if ((e.GeometricSignature).Equals(fingerprint.Signature))
                    {
                        signatureMatches.Add(e);
                    }

                    if (e.Name == fingerprint.Name)
                    {
                        // Dictionary.Add throws ArgumentException if two matching entities yield
                        // the same name index, so name indexes must be distinct among same-named
                        // entities.
                        nameMatches.Add(this.FindIndexOfName(e), e);
                    }
                }
            }
        }

        #endregion


        /// <summary>
        /// Get an occurrence based upon the path to the occurrence in the hierarchial tree. The path is an\n
        /// List of ids as ints
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public ICadComponentOccurrence OccurrenceByBreadcrumb(IList<int> path)
        {
            CadDocBreadCrumbPath occPath = new CadDocBreadCrumbPath();
            occPath.AddPath(path);

            // The breadcrumb path is resolved from the root occurrence, so the ids must start at
            // the top of the tree.
            return this.rootOccurrence.FindByPath(occPath.Path);
        }

        /// <summary>
        /// Find an occurrence by unique id.
        /// </summary>
        /// <param name="occurrenceId">the unique occurrence id.</param>
        /// <returns></returns>
        public ICadComponentOccurrence OccurrenceById(int occurrenceId)
        {
            return this.allComponentOccurrences.FindByPrimaryId(occurrenceId);
        }

        /// <summary>
        /// Find an occurrence of a child by occurrence ID.
        /// </summary>
        /// <param name="childOccurrenceId">the unique occurrence id.</param>
        /// <returns></returns>
        public ICadChildOccurrence ChildOccurrenceById(int childOccurrenceId)
        {
            int owningComponentId;
            // Child occurrences are reached through the id of their owning component occurrence.
            // Ids that were never registered in the map return null.
            if (!this.childOccurrenceIdToParentMap.TryGetValue(childOccurrenceId, out owningComponentId))
            {
                // Not found.
                return null;
            }

            ICadComponentOccurrence owningComponentOccurrence = this.OccurrenceById(owningComponentId);

            // Look in the component's child occurrences.
            return owningComponentOccurrence.GetChildOccurrenceById(childOccurrenceId);
        }


        public IEnumerable<IDynamicObject> GetDynamicObjectCollectionForExport(DynamicObjectTypeId dynamicObjectTypeId)
        {
            // Export leaves out deleted objects but includes user-created views.
            return this.GetDynamicObjectCollectionByObjectType(dynamicObjectTypeId, false, true);
        }

        /// <summary>
        /// Gets the collection of dynamic objects associated with the specific object type.
        /// </summary>
        /// <param name="dynamicObjectTypeId">The type Id for which to return dynamic objects.</param>
        /// <returns></returns>
        public IEnumerable<IDynamicObject> GetDynamicObjectCollectionForEditingSession(DynamicObjectTypeId dynamicObjectTypeId)
        {
            // An editing session sees deleted objects but only imported views.
            return this.GetDynamicObjectCollectionByObjectType(dynamicObjectTypeId, true, false);
        }

        /// <summary>
        /// Gets the collection of dynamic objects associated with the specific object type.
        /// </summary>
        /// <param name="dynamicObjectTypeId">The type Id for which to return dynamic objects.</param>
        /// <param name="includeDeleted">Flag to include deleted objects.</param>
        /// <param name="includeUserCreatedViews">Flag indicating whether user created views should be included from the collection of CadDocView objects.</param>
        /// <returns></returns>
        private IEnumerable<IDynamicObject> GetDynamicObjectCollectionByObjectType(DynamicObjectTypeId dynamicObjectTypeId, bool includeDeleted, bool includeUserCreatedViews)
        {
            if (dynamicObjectTypeId == StandardDynamicObjectTypes.ComponentType.Id)
            {
                // The root assembly is never listed as a component.
                return (includeDeleted ? this.Components: this.ComponentsNotDeleted ).Where(c => c != this.RootAssembly);
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.InstanceType.Id)
            {
                // Instances with no referenced entity are left out of both listings.
                return (includeDeleted ? this.Instances : this.InstancesNotDeleted).Where(i => i.ReferencedEntity != null);
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.OccurrenceType.Id)
            {
                if (this.RootOccurrence == null)
                {
                    // Null root occurrence and now collection will return an empty enumerator, sometimes this is a problem when doing content exchange because
                    // occurrence is requested by the visualization application and it should not happen.
                    return new IDynamicObject[0];
                }

                // Filtering happens on each enumeration, since Where is deferred.
                return includeDeleted ? this.AllOccurrencesExceptRoot : this.AllOccurrencesExceptRoot.Where(o => o.IsDeleted == false);
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.ComponentOccurrenceType.Id)
            {
                return includeDeleted ? this.Occurrences : this.OccurrencesNotDeleted;
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.GdtType.Id)
            {
                return includeDeleted ? this.GdtAnnotations : this.GdtAnnotationsNotDeleted;
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.SupplementalGeometryType.Id)
            {
                return includeDeleted ? this.SupplementalGeometry : this.SupplementalGeometryNotDeleted;
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.ViewType.Id)
            {
                IEnumerable<INamedView> views = includeDeleted ? this.ImportedViews : this.ImportedViews.Where(v => !v.IsDeleted);

                if (includeUserCreatedViews)
                {
                    // User-defined views are appended after the imported ones, and are never
                    // filtered for deletion.
                    views = views.Concat(this.UserDefinedViews);
                }

                return views;
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.WorkspaceType.Id)
            {
                // The workspace is always returned as a one-element sequence, even if it is null.
                return new IDynamicObject[1] { this.Workspace };
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.InspectionCharacteristicType.Id)
            {
                // Backward compatibility: do not pull it out on-demand.
                if (this.InspectionPlanning == null)
                {
                    return new IDynamicObject[0];
                }

                return this.InspectionPlanning.InspectionPlan;
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.ProcessStepType.Id)
            {
                // Process steps always come from the original document's product, not from this
                // document.
                ICadProduct product = this.OriginalCadDocument.GetProduct();
                return product.ProcessPlanning.GetProcessStepRecords(product);
            }


            if (dynamicObjectTypeId == StandardDynamicObjectTypes.DocumentType.Id)
            {
                return includeDeleted ? this.Documents : this.DocumentsNotDeleted;
            }

            if (dynamicObjectTypeId == StandardDynamicObjectTypes.DocumentPageType.Id)
            {
                // Pages are not filtered for deletion in either mode.
                return this.DocumentPages;
            }

            // Any type id not handled above throws NotImplementedException, so new object types
            // need a branch here.
            throw new NotImplementedException(String.Format(CultureInfo.CurrentCulture, "Object type '{0}' not supported.", dynamicObjectTypeId));
        }


        /// <summary>
        /// A helper function to get the correct top level object in some
        /// cases where there are required top-level objects. For example,
        /// the root assembly component/instance/occurrence in some formats may
        /// have some data such as color assigned to it, so even though
        /// we get all occurrences, we need to make sure to pull out the very first
        /// top level occurrence since we may send that information to the external server.
        /// </summary>
        /// <param name="objectTypeId">the object type requested.</param>
        /// <returns>the object found, Null if not found.</returns>
        public IDynamicObject GetTopLevelObject(DynamicObjectTypeId objectTypeId)
        {
            // If the root-most component is being exported, make sure to 
            // get the root occurrence (since the export root may be reassigned to a child occurrence)
            ICadComponentOccurrence occ = this.RootOccurrenceForExport;
            // When the export root is the document root, the first child occurrence stands for the
            // top level. A root with no children gives null.
            if (occ == this.RootOccurrence) occ = this.RootOccurrence.Nodes.FirstOrDefault();
            if (occ == null) return null;

            if (objectTypeId == StandardDynamicObjectTypes.ComponentType.Id)
            {
                return occ.DagComponent;
            }

            if (objectTypeId == StandardDynamicObjectTypes.InstanceType.Id)
            {
                return occ.Instance;
            }

            if (objectTypeId == StandardDynamicObjectTypes.ComponentOccurrenceType.Id)
            {
                return occ;
            }

            return null;
        }

        /// <summary>
        /// Add GD&T text height value.
        /// </summary>
        /// <param name="actionId">the action id.</param>
        /// <param name="textHeightInMeters">the text height.</param>
        public void AddGdtTextHeightInMeters(int actionId, float textHeightInMeters)
        {
            // The indexer overwrites, so a later value for the same action id replaces the earlier
            // one.
            this.textHeightInMetersDictionary[actionId] = textHeightInMeters;
        }

        /// <summary>
        /// Returns true if a GD&T text height for the related action has
        /// been imported.
        /// </summary>
        /// <param name="importActionId">The connect action associated with the
        /// component having the GD&T text height.</param>
        /// <returns>True if the text height has been imported.</returns>
        public bool HasGdtTextHeightInMetersForImport(int importActionId)
        {
            return this.textHeightInMetersDictionary.ContainsKey(importActionId);
        }

        /// <summary>
        /// Returns the GD&T char height from a Gd&T entity in meters.
        /// </summary>
        /// <param name="gdt">The GD&T entity for which the
        /// char height should be calculated.</param>
        /// <returns>The char height for the GD&T entity.</returns>
        public float GdtTextHeightInMeters(ICadGdtAnnotation gdt)
        {
            // When the owner component's action id has no entry, the document-wide height is used.
            return this.textHeightInMetersDictionary.AtOrFallback(gdt.OwnerComponent.ActionId, this.RootTextHeightInMeters);
        }


        /// <summary>
        /// Used when the char height is not assigned to a component or other object. Typically GD&T char height is applies to the whole
        /// document vs. to a single component.
        /// </summary>
        /// <returns>the char height in meters.</returns>
        public float RootTextHeightInMeters()
        {
            // A Dictionary has no defined order, so the value returned is whichever entry
            // enumerates first. An empty dictionary gives 0.
            if (this.textHeightInMetersDictionary.Count > 0) return this.textHeightInMetersDictionary.First().Value;

            return 0f;
        }

        /// <summary>
        /// Associates an action id with a format id. Used to speed up what can be considered at times expensive
        /// lookups on heavily accessed code paths.
        /// </summary>
        /// <param name="actionId">The action id to associate with the format id</param>
        /// <param name="formatId">The format id to associate with the action id</param>
        public void AssociateActionIdWithFormatId(int actionId, FormatId formatId)
        {
            // The indexer overwrites, so the last format associated with an action id wins.
            this.actionIdToFormatIdMap[actionId] = formatId;
        }


        /// <summary>
        /// Find an occurrence by name.
        ///  </summary>
        /// <param name="name">Occurrence name</param>
        /// <returns>returns first match or null if none found</returns>
        public ICadComponentOccurrence OccurrenceByName(String name)
        {
            // With duplicate names, the first occurrence in enumeration order wins.
            return Occurrences.FirstOrDefault(o => o.Name == name);
        }


        /// <summary>
        /// Gets the occurrence matching the fingerprint.
        /// </summary>
        /// <returns>
        /// Returns a match or null if no matches are found
        /// </returns>
        public ICadComponentOccurrence FindOccurrenceByFingerprint(ICoreFingerprint fingerprint)
        {
            EFingerprintMatchCodes outCode;
            return this.FindOccurrenceByFingerprint(fingerprint, out outCode);
        }

        private ICadComponentOccurrence FindOccurrenceByFingerprint(ICoreFingerprint fingerprint, out EFingerprintMatchCodes outCode)
        {
            // The code starts as ExactMatch and is only lowered to NoMatch when nothing is found.
            // A partial path match is still reported as ExactMatch.
            outCode = EFingerprintMatchCodes.ExactMatch;

            if (fingerprint.IsRoot)
            {
                return this.RootOccurrence;
            }

            // Non-root fingerprints must be OccurrenceFingerprint, or the cast throws.
            OccurrenceFingerprint occurrenceFingerprint = (OccurrenceFingerprint)fingerprint;
            var cgPath = occurrenceFingerprint.Path;

            ICadComponentOccurrence found;
            bool goodMatch;

            // Attempt to find the perfectly matching occurrence.
            found = FindOccurrenceByPath(cgPath, out goodMatch);

            // If perfect match lookup failed, try the fallback heuristic:
            //
            // If the original transform isn't null AND 
            // the occurrence path isn't empty, THEN
            // try to find a cad document entity that matches the
            // identity of the last path item AND has a reference
            // occurrence with a transform matching the original transform.

            if ((found == null || !goodMatch) && occurrenceFingerprint.OriginalTransform != null && cgPath.Count > 0)
            {
                // Get the lowest level fingerprint since our heuristic puts
                // the emphasis on a match of the "original transform" first.
                ICoreFingerprint lowestLevelFingerprint = cgPath[cgPath.Count - 1].ComponentFingerprint;

                EFingerprintMatchCodes mc = EFingerprintMatchCodes.ExactMatch;
                ICadDagComponent cadDagComponent = null;

                // A fingerprint that is neither a part nor an assembly leaves cadDagComponent
                // null, and the assembly occurrences are then searched by transform.
                bool isPartFingerprint = lowestLevelFingerprint is PartFingerprint;

                if (isPartFingerprint)
                {
                    // Look for a DAG part.

                    cadDagComponent = this.FindPartByFingerprint(lowestLevelFingerprint, out mc);
                }
                else if (lowestLevelFingerprint is AssemblyFingerprint)
                {
                    // Look for a DAG assembly.

                    cadDagComponent = this.FindAssemblyByFingerprint(lowestLevelFingerprint, out mc);
                }

                // Only exact component matches narrow the transform search; weaker matches widen
                // it to every occurrence of that kind.
                if (cadDagComponent != null && mc != EFingerprintMatchCodes.ExactMatch)
                {
                    // If we found a match, but it's not an exact one.. toss it.

                    cadDagComponent = null;
                }

                // Try to find an occurrence using the transform match.

                ICadComponentOccurrence matchingOccurrenceByTransform;

                Matrix4x4 originalTransform = occurrenceFingerprint.OriginalTransform;

                if (cadDagComponent != null)
                {
                    // The first occurrence of the component whose fully resolved transform equals
                    // the original transform is taken.
                    matchingOccurrenceByTransform = this.GetOccurrencesForEntity(cadDagComponent.Id).FirstOrDefault(o => originalTransform.Equals(o.GetFullyResolvedTransform()));
                }
                else
                {
                    IEnumerable<ICadComponentOccurrence> occurrencesToSearch = isPartFingerprint ? from occurrence in Occurrences.OfType<ICadPartOccurrence>() select occurrence
                                                                                                 : from occurrence in Occurrences.OfType<ICadAssemblyOccurrence>() select (ICadComponentOccurrence)occurrence;
                    matchingOccurrenceByTransform = occurrencesToSearch.FirstOrDefault(o => originalTransform.Equals(o.GetFullyResolvedTransform()));
                }

                if (matchingOccurrenceByTransform != null)
                {
                    // If we've got the same transform match and the cad document entity
                    // name matches the identity of the last fingerprint, return the match.

                    if (found != null)
                    {
                        // A path result is replaced only when the transform match also carries the
                        // expected component name. Otherwise the path result is kept.
                        if (matchingOccurrenceByTransform.DagComponent.Name == lowestLevelFingerprint.GetTargetName())
                        {
                            found = matchingOccurrenceByTransform;
                        }
                    }
                    else
                    {
                        // With no path result, the transform match is accepted without a name
                        // check.
                        found = matchingOccurrenceByTransform;
                    }
                }
            }

            if (found == null)
            {
                outCode = EFingerprintMatchCodes.NoMatch;
            }

            return found;
        }

        /// <summary>
        /// Find an occurrence by path. This returns both the occurrence found and a flag indicating if the full path was found.
        /// The path is one-based. The last item in the path references the occurrence being found.
        /// </summary>
        /// <param name="occurrencePath">the path to a specific occurrence. It these represent instances.</param>
        /// <param name="isGoodMatch">if the function finds the occurrence, this flag is set to true if the entire path matched or
        /// false if only part of the path matched.</param>
        /// <returns></returns>
        public ICadComponentOccurrence FindOccurrenceByPath(IEnumerable<InstanceFingerprint> occurrencePath, out bool isGoodMatch)
        {
            CadDocBreadCrumbPath cgPath = new CadDocBreadCrumbPath();
            // The path starts with the root assembly id, and each step adds the instance id and
            // then its referenced entity id. For example, root 1, instance 7 and part 9 give [1,
            // 7, 9].
            cgPath.AddId(this.RootAssembly.Id);

            bool fullPathFound = true;
            isGoodMatch = true;

            foreach (InstanceFingerprint instanceFingerprint in occurrencePath)
            {
                EFingerprintMatchCodes code;
                var instance = this.FindInstanceByFingerprint(instanceFingerprint, out code);

                if (instance == null)
                {
                    // One unresolved step abandons the whole path, and null is returned rather
                    // than the deepest resolved occurrence.
                    fullPathFound = false;
                    isGoodMatch = false;
                    break;
                }

                // Weak steps still build the path but clear isGoodMatch.
                if (code != EFingerprintMatchCodes.ExactMatch)
                {
                    isGoodMatch = false;
                }

                cgPath.AddId(instance.Id);
                cgPath.AddId(instance.ReferencedEntity.Id);
            }

            ICadComponentOccurrence foundOccurrence = null;

            if (fullPathFound)
            {
                foundOccurrence = this.rootOccurrence.FindByPath(cgPath.Path);
            }

            return foundOccurrence;
        }

        /// <summary>
        /// Automatically determine the default view to display on the document. This is not specific to an end user. All end users see the same default view when the document is opened. This routine
        /// is typically called from an importer to try to see if a default view exists and auto-assign one at the end of an import if no default view can be found.
        /// </summary>
        public void AutoAssignDefaultView()
        {
            AssignDefaultView(ImportedTopLevelViews.ToList());
        }

        /// <summary>
        /// Used at document import when a default view is not otherwise set on the document.
        /// </summary>
        public void AssignDefaultView(List<INamedView> views)
        {
            // An empty list leaves the document without a default view.
            if (views.Count == 0) return;

            // An existing default is never replaced.
            if (views.Any(i => i.IsDefault)) return;

            // Keeping views in a local list and querying it twice makes this method hit the database
            // just once rather than three times.
            //
            var candidates = views
                .Select(v => new { name = v.PublishedName.ToLower(), view = v })
                .ToArray();

            // "default" is preferred to "isometric". Within each test, list order decides.
            var v_ = candidates.FirstOrDefault(i => i.name.Contains("default")) ??
                     candidates.FirstOrDefault(i => i.name.Contains("isometric"));

            if (v_ == null)
            {
                // Failing both, the first view not named "unassigned items" is used. If every view
                // has that name, none becomes default.
                v_ = candidates.FirstOrDefault(i => i.name != "unassigned items");
            }

            var v = v_;

            if (v != null)
            {
                v.view.IsDefault = true;
            }
        }

        /// <summary>
        /// Add a document to the cad document.
        /// </summary>
        /// <param name="document"></param>
        public void AddDocument(ICadDocDocument document)
        {
            this.documents.Add(document);
            // The event is sent after the document is added, so listeners can already see it.
            this.SendBrokeredEvent(BrokeredEventType.DocumentAdded, null);
        }


        /// <summary>
        /// Get a document by entity id.
        /// </summary>
        /// <param name="entityId">the entity id.</param>
        /// <returns></returns>
        public ICadDocDocument GetDocument(int entityId)
        {
            return this.documents.FindByPrimaryId(entityId);
        }


        /// <summary>
        ///  Get a document page by entity id.
        /// </summary>
        /// <param name="id">the entity id.</param>
        /// <returns></returns>
        public ICadDocDocumentPage GetDocumentPage(int id)
        {
            return this.DocumentPages.FirstOrDefault(p => p.Id == id);
        }


        /// <summary>
        /// Get a collection of all documents.
        /// </summary>
        public IEnumerable<ICadDocDocument> Documents
        {
            get
            {
                return this.documents;
            }
        }

        /// <summary>
        /// Return the documents that are not deleted.
        /// </summary>
        public IEnumerable<ICadDocDocument> DocumentsNotDeleted
        {
            get
            {
                return this.Documents;
            }
        }

        /// <summary>
        /// Get a collection of all document pages.
        /// </summary>
        public IEnumerable<ICadDocDocumentPage> DocumentPages
        {
            get
            {
                return this.Documents.SelectMany(d => d.Pages);
            }
        }

        /// <summary>
        /// Returns the number of schematic files.
        /// </summary>
        public int DocumentCount
        {
            get
            {
                return this.documents.Count;
            }
        }

        /// <summary>
        /// Fix occurrences.
        /// </summary>
        /// <param name="assemblyOccurrence">the assembly occurrence.</param>
        private void FixOccurrence(ICadAssemblyOccurrence assemblyOccurrence)
        {
            foreach (ICadComponentOccurrence occurrence in assemblyOccurrence.Nodes)
            {
                occurrence.OwnerCadDoc = this;
                // Each occurrence is rebound to this document's own instance with the same id. A
                // missing id makes the following dereferences throw.
                occurrence.Instance = this.allInstances.FindByPrimaryId(occurrence.Instance.Id);
                // An instance with no referenced assembly is treated as a part.
                occurrence.DagComponent = occurrence.Instance.ReferencedAssembly == null ?
                                   this.allParts.FindByPrimaryId(occurrence.Instance.ReferencedPart.Id) :
                                   this.allAssemblies.FindByPrimaryId(occurrence.Instance.ReferencedAssembly.Id);

                occurrence.DagComponent.OwnerCadDoc = this;
                this.AddOccurrence(occurrence);

                ICadAssemblyOccurrence childAssemblyOccurrence = occurrence as ICadAssemblyOccurrence;
                // Assemblies recurse, and their own child occurrences are fixed at the end of that
                // recursive call.
                if (childAssemblyOccurrence != null)
                {
                    // dig deeper.
                    FixOccurrence(childAssemblyOccurrence);
                }
                else
                {
                    FixChildOccurrences(occurrence);
                }
            }

            // The assembly's own child occurrences are fixed after all its nodes.
            FixChildOccurrences(assemblyOccurrence);
        }


        /// <summary>
        /// Fix GD&T and supplemental geometry occurrences.
        /// </summary>
        private void FixChildOccurrences(ICadComponentOccurrence occurrence)
        {
            foreach (ICadChildOccurrence childOccurrence in occurrence.ChildNodes)
            {
                ICadDisplayableChild displayableChild = childOccurrence.ReferencedEntity as ICadDisplayableChild;
                if (displayableChild != null)
                {
                    // The owner component is set before FixYourReferences runs, so that method
                    // sees the resolved component.
                    displayableChild.OwnerComponent = occurrence.DagComponent;
                }

                this.AddOccurrence(childOccurrence);
                childOccurrence.FixYourReferences(this);
            }
        }

        /// <summary>
        /// Appends the ICadAssemblyOccurrence tree to the Product heirarchy.
        /// </summary>
        public void AppendOccurrencesToProduct(ICadAssemblyOccurrence rootAssemblyOccurrence)
        {
            // Clear out the name index.

            this.ClearFastNameIndex();

            // Associate occurrences with the document.

            bool existingOccFamily = (this.rootOccurrence == null);

            // An argument that is not a CadDocAssemblyOccurrence sets the root to null and skips
            // linking.
            this.rootOccurrence = rootAssemblyOccurrence as CadDocAssemblyOccurrence;

            if (this.rootOccurrence != null)
            {
                this.rootOccurrence.OwnerCadDoc = this;
                this.AddOccurrence(this.rootOccurrence);

                FixOccurrence(this.rootOccurrence);

                if (existingOccFamily)
                {
                    this.RootOccurrenceCreated?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Adds a document file to the cad document.
        /// </summary>
        /// <param name="file">the file to add to the cad document.</param>
        public void AddFile(ICadDocFile file)
        {
            this.files.Add(file);
            this.SendBrokeredEvent(BrokeredEventType.FileChanged, null);
        }

        /// <summary>
        /// Returns the number of embedded files.
        /// </summary>
        public int FileCount
        {
            get
            {
                return this.files.Count;
            }
        }

        /// <summary>
        /// Get a collection of all embedded files.
        /// </summary>
        public IEnumerable<ICadDocFile> Files
        {
            get
            {
                return this.files;
            }
        }

        /// <summary>
        /// Returns a new CAD-ID for the Cad Document.
        /// </summary>
        /// <returns></returns>
        public int AllocateNewId()
        {
            return this.cadDocIdGenerator.MakeNewId();
        }

        /// <summary>
        /// Get a collection of all gdt annotations.
        /// </summary>
        public IEnumerable<ICadGdtAnnotation> GdtAnnotations
        {
            get
            {
                return this.Components.SelectMany(c => c.GdtAnnotations);
            }
        }

        /// <summary>
        /// Get a collection of all overlay text boxes.
        /// </summary>
        public IEnumerable<ICadOverlayTextBox> OverlayTextBoxes
        {
            get
            {
                return this.Components.SelectMany(c => c.OverlayTextBoxes);
            }
        }

        /// <summary>
        /// Get a collection of all gdt annotations that are not marked as deleted..
        /// </summary>
        public IEnumerable<ICadGdtAnnotation> GdtAnnotationsNotDeleted
        {
            get
            {
                return this.ComponentsNotDeleted.SelectMany(c => c.GdtAnnotationsNotDeleted);
            }
        }

        /// <summary>
        /// Get a collection of all supplemental geometry objects.
        /// </summary>
        public IEnumerable<ICadSupplementalGeometry> SupplementalGeometry
        {
            get
            {
                return this.Components.SelectMany(c => c.SupplementalGeometry,
                                                 (c, s) => s);
            }
        }

        /// <summary>
        /// Get a collection of all supplemental geometry objects that are marked as not deleted..
        /// </summary>
        public IEnumerable<ICadSupplementalGeometry> SupplementalGeometryNotDeleted
        {
            get
            {
                // Each geometry item is paired with its non-deleted component, and only the
                // item is returned.
                return this.ComponentsNotDeleted.SelectMany(c => c.SupplementalGeometry, (c, s) => new { c, s }).Where(a => !a.s.IsDeleted).Select(a => a.s);
            }
        }

        /// <summary>
        /// Get a collection of all bodies in the cad document.
        /// </summary>
        public IEnumerable<ICadBody> Bodies
        {
            get
            {
                return from p in Parts
                       from b in p.Bodies
                       select b;
            }
        }

        /// <summary>
        /// Append an assembly to the product.
        /// </summary>
        /// <param name="cadAssembly">the ICadAssembly being appended.</param>
        /// <param name="highestAllocatedId">the highest id id allocated in the assembly.</param>
        public void AppendAssemblyToProduct(ICadAssembly cadAssembly, int highestAllocatedId)
        {
            // The id generator is advanced first, so ids allocated later do not collide with ids
            // in the appended assembly.
            this.cadDocIdGenerator.SetHighestAllocatedId(highestAllocatedId);

            // Set References to the Root Component for the assembly
            foreach (ICadDisplayableChild displayableChild in cadAssembly.GdtAnnotations.Cast<ICadDisplayableChild>().Concat(cadAssembly.SupplementalGeometry))
            {
                displayableChild.OwnerComponent = cadAssembly;
            }

            // The first appended assembly becomes the root. Later ones only contribute their
            // instances to it.
            if (this.rootDagAssembly == null)
            {
                // Set the Root Component for this DAG
                cadAssembly.OwnerCadDoc = this;
                this.AddAssembly(cadAssembly);
                this.rootDagAssembly = (CadDocAssembly)cadAssembly;
            }
            else
            {
                // Add all the instances to the auto-assembly.

                foreach (ICadInstance i in cadAssembly.Instances)
                {
                    this.rootDagAssembly.AddInstance(i);
                    this.rootDagAssembly.AddOriginalInstance(i);
                }
            }

            // Now safe to FixCadAssembly()...  it will add the other Components to
            // the DocumentModel.
            FixCadAssembly(cadAssembly);
        }
    }
}
