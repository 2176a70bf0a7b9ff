/*
 * Resolves PMI face and edge references to entities in the loaded CAD product and attaches them to
 * GD&T annotations as associations. FixComponentIdToAssociationInfos walks the stored association
 * infos. For each face or edge info it turns the parent breadcrumb into an occurrence, records in
 * entityInfoToPartOccurrences which part occurrences the info may belong to, and collects their
 * referenced parts in knownCadParts. GetIdToKernelEdgePidsMap builds, from kernel parts, a map
 * from edge id to lists of kernel edge pid and part id pairs. The two handlers take such an
 * id-to-pid map and pick one occurrence and one entity per id. When the id is absent they fall
 * back to associations cached per annotation in gdtAnnotationToSavedJtAssociations, and they count
 * failures through a ref counter.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService
    {
        /// <summary>
        /// Works in two steps: first every kernel edge of every given part, keyed per part, then
        /// only the entries for expectedEdgeIds. Each kept id maps to a list of pairs that
        /// HandleEdgeAssociation reads with First as the edge pid and Second as the part id. The
        /// kernel is passed by ref straight through to the first step.
        /// </summary>
        private Dictionary<uint, List<IntPair>> GetIdToKernelEdgePidsMap(HashSet<ICadPart> cadParts,
                                                                         HashSet<uint> expectedEdgeIds,
                                                                         ref ICadKernel kernel,
                                                                         Dictionary<ICadPart, IKernelPart> cadPartToKernelPart)
        {
            Dictionary<ICadPart, Dictionary<uint, IntPair>> partToAllKernelEdges = GetPartToAllKernelEdges(cadParts, cadPartToKernelPart, ref kernel);
            Dictionary<uint, List<IntPair>> edgeIdToEdgePid = GetSpecificEdgeIdToEdgePidsMap(expectedEdgeIds, partToAllKernelEdges);
            return edgeIdToEdgePid;
        }

        /// <summary>
        /// Depth-first walk that appends every part occurrence under assemblyOccurrence in Nodes
        /// order, recursing into nested assemblies at any depth. The collection is only appended
        /// to, never cleared. Example: nodes [P1, sub-assembly B with [P2, P3], P4] yield [P1, P2,
        /// P3, P4].
        /// </summary>
        private static void GetAllPartOccurrences(ICadAssemblyOccurrence assemblyOccurrence, ICollection<ICadPartOccurrence> partOccurrences)
        {
            foreach (ICadComponentOccurrence child in assemblyOccurrence.Nodes)
            {
                // Both casts are tried independently on each child; a child that is neither kind
                // adds nothing and is skipped silently.
                ICadPartOccurrence partOccurrenceCast = child as ICadPartOccurrence;
                if (partOccurrenceCast != null)
                {
                partOccurrences.Add(partOccurrenceCast);
                }
                ICadAssemblyOccurrence assemblyOccurrenceCast = child as ICadAssemblyOccurrence;
                if (assemblyOccurrenceCast != null)
                {
                GetAllPartOccurrences(assemblyOccurrenceCast, partOccurrences);
                }

            }
        }

        /// <summary>
        /// Fills entityInfoToPartOccurrences and knownCadParts from the association infos. Each
        /// face or edge info's parent breadcrumb is resolved to an occurrence; every part
        /// occurrence at or below it that has a referenced part is then recorded for that info. The
        /// dictionary returned is the componentIdToAssociationInfos field itself with unchanged
        /// content, or a new empty one when that field is null.
        /// </summary>
        private Dictionary<uint, List<NXAssociatedEntityInfo>> FixComponentIdToAssociationInfos(ICadDocument cadDocument)
        {
            // Created lazily and kept across calls, so sets filled by earlier calls survive and
            // later calls add to them.
            if (entityInfoToPartOccurrences == null)
            {
                entityInfoToPartOccurrences = new Dictionary<NXAssociatedEntityInfo, HashSet<ICadPartOccurrence>>();
            }

            // This return comes after the lazy creation above, so entityInfoToPartOccurrences is
            // non-null on every exit path of this method.
            if (componentIdToAssociationInfos == null)
            {
                return new Dictionary<uint, List<NXAssociatedEntityInfo>>();
            }

            using (logger.BeginScope("FixComponentIdToAssociationInfos, ComponentIdToAssociationInfos has " + componentIdToAssociationInfos.Count.ToString() + " componentIds to consider"))
            {
                foreach (KeyValuePair<uint, List<NXAssociatedEntityInfo>> kvp in componentIdToAssociationInfos)
                {
                    uint componentId = kvp.Key;
                    List<NXAssociatedEntityInfo> entityInfosAtComponentId = kvp.Value;

                    logger.Log(LogLevel.Information, "For componentId " + componentId.ToString() + " there are " + entityInfosAtComponentId.Count.ToString() + " entityInfosAtComponentId to consider.");

                    foreach (NXAssociatedEntityInfo entityInfo in entityInfosAtComponentId)
                    {
                        logger.Log(LogLevel.Information, "entityInfo.pmiId: " + entityInfo.pmiId + " assocEntityType: " + entityInfo.associatedEntityType + " assocEntityId: " + entityInfo.associatedEntityId);

                        // Only faces and edges get an occurrence set; infos of any other entity
                        // type get no entry, so a later lookup for them finds nothing.
                        if (entityInfo.associatedEntityType != NXEntityType.Face && entityInfo.associatedEntityType != NXEntityType.Edge)
                        {
                            logger.Log(LogLevel.Information, "assocEntity Not a face or edge -- skipping");
                            continue;
                        }
                        // The stored crumbs are passed to GetCorrectCrumbPath in reverse order. A
                        // null result means no usable path: only an error is logged and nothing is
                        // recorded for this info.
                        IList<int> crumbs = entityInfo.parentCrumbPath.Path;
                        
                        // PMIs from NX do not have the ssettingfolder as the root breadcrumb.
                        IdBasedPath<int> actualCrumbPath = GetCorrectCrumbPath(cadDocument, crumbs.Reverse());

                        if (actualCrumbPath != null)
                        {
                            // The corrected path may name an assembly or a single part occurrence.
                            // An assembly stands for every part occurrence beneath it, so one info
                            // can end up with many candidate occurrences.
                            ICadComponentOccurrence activeOccurrence = cadDocument.GetProduct().OccurrenceByBreadcrumb(actualCrumbPath.Path);
                            ICadAssemblyOccurrence activeOccurrenceCast = activeOccurrence as ICadAssemblyOccurrence;
                            if (activeOccurrenceCast != null)
                            {
                                List<ICadPartOccurrence> partOccurrences = new List<ICadPartOccurrence>();
                                GetAllPartOccurrences(activeOccurrenceCast, partOccurrences);

                                foreach (ICadPartOccurrence partOccurrence in partOccurrences)
                                {
                                    // Occurrences without a referenced part are skipped here
                                    // without logging, unlike the single-part branch below, which
                                    // logs an error.
                                    if (partOccurrence.ReferencedPart != null)
                                    {
                                        // Store Id list with instanced part...
                                        HashSet<ICadPartOccurrence> partOccurrencesForThisEntityInfo;
                                        // The set is created only when a first qualifying part
                                        // occurrence appears, so an assembly whose occurrences all
                                        // lack referenced parts leaves no entry for this info.
                                        if (!entityInfoToPartOccurrences.TryGetValue(entityInfo, out partOccurrencesForThisEntityInfo))
                                        {
                                            partOccurrencesForThisEntityInfo = new HashSet<ICadPartOccurrence>();
                                            entityInfoToPartOccurrences.Add(entityInfo, partOccurrencesForThisEntityInfo);
                                        }

                                        // The guarded add keeps each referenced part in
                                        // knownCadParts once, even when several occurrences or
                                        // infos point at the same part.
                                        if (!knownCadParts.Contains(partOccurrence.ReferencedPart))
                                        {
                                            knownCadParts.Add(partOccurrence.ReferencedPart);
                                        }

                                        logger.Log(LogLevel.Information, "Adding underlyingPartOccurrence: " + partOccurrence + " to partOccurrencesForThisEntityInfo: " + "pmiId: " + entityInfo.pmiId + " parentCrumbPath: [" + entityInfo.parentCrumbPath + "] associatedEntityId: " + entityInfo.associatedEntityId + "  entityType: " + entityInfo.associatedEntityType);

                                        // Because the target is a set, reaching the same
                                        // occurrence again for the same info leaves a single
                                        // entry.
                                        partOccurrencesForThisEntityInfo.Add(partOccurrence);
                                    }
                                }
                            }
                            else
                            {
                                ICadPartOccurrence partOccurrenceCast = activeOccurrence as ICadPartOccurrence;
                                if (partOccurrenceCast != null)
                                {
                                    if (partOccurrenceCast.ReferencedPart == null)
                                    {
                                        logger.Log(LogLevel.Error, "Referenced Part is unexpectedly null" + partOccurrenceCast);
                                        // Continue moves on to the next entity info of the same
                                        // component id; nothing is recorded for this one.
                                        continue;
                                    }

                                    // Store Id list with instanced part...
                                    HashSet<ICadPartOccurrence> partOccurrencesForThisEntityInfo;
                                    if (!entityInfoToPartOccurrences.TryGetValue(entityInfo, out partOccurrencesForThisEntityInfo))
                                    {
                                        partOccurrencesForThisEntityInfo = new HashSet<ICadPartOccurrence>();
                                        entityInfoToPartOccurrences.Add(entityInfo, partOccurrencesForThisEntityInfo);
                                    }

                                    if (!knownCadParts.Contains(partOccurrenceCast.ReferencedPart))
                                    {
                                        knownCadParts.Add(partOccurrenceCast.ReferencedPart);
                                    }
                                    logger.Log(LogLevel.Information, "Adding partOccurrence: " + partOccurrenceCast + " to partOccurrencesForThisEntityInfo: " + "pmiId: " + entityInfo.pmiId + " parentCrumbPath: [" + entityInfo.parentCrumbPath + "] associatedEntityId: " + entityInfo.associatedEntityId + "  entityType: " + entityInfo.associatedEntityType);

                                    partOccurrencesForThisEntityInfo.Add(partOccurrenceCast);
                                }
                                else
                                {
                                    logger.Log(LogLevel.Error, "Unexpected occurrence type:" + activeOccurrence);
                                }
                            }
                        }
                        else
                        {
                            logger.Log(LogLevel.Error, "Invalid crumbPath from parentCrumbPath:  " + entityInfo.parentCrumbPath);
                        }
                    }
                }

                logger.Log(LogLevel.Information, "Leaving FixComponentIdToAssociationInfos; EntityInfoToPartOccurrences has " + entityInfoToPartOccurrences.Count + " entries.");
            }

            // Returned as is: this method fills only entityInfoToPartOccurrences and knownCadParts
            // and never edits the info lists.
            return componentIdToAssociationInfos;
        }


        #region HandleFaceAssociation
        /// <summary>
        /// Attaches to gdtAnnotation the face that faceId denotes. When faceIdToKernelFacePids has
        /// the id, the first face pid and part id pair whose part is referenced by a candidate
        /// occurrence picks the occurrence and the face. Otherwise the associations cached for this
        /// annotation are searched. Each failure path increments numAssociatedFacesCouldNotBeFound
        /// by one.
        /// </summary>
        private void HandleFaceAssociation(uint pmiId,
                                           uint faceId,
                                           HashSet<uint> expectedUniqueFaceIds,
                                           ICadGdtAnnotation gdtAnnotation,
                                           HashSet<ICadPartOccurrence> potentialParentPartOccurrences,
                                           ref int numAssociatedFacesCouldNotBeFound,
                                           IReadOnlyDictionary<uint, List<IntPair>> faceIdToKernelFacePids)
        {
            using (logger.BeginScope("HandleFaceAssociation"))
            {

                // With no candidate occurrences neither the pid map nor the cache can be matched,
                // so the face is counted as not found at once.
                if (potentialParentPartOccurrences == null || potentialParentPartOccurrences.Count == 0)
                {
                    logger.Log(LogLevel.Information, $"No associated part occurrences found for face ID {faceId}");
                    numAssociatedFacesCouldNotBeFound++;
                    return;
                }

                if (faceIdToKernelFacePids != null && faceIdToKernelFacePids.TryGetValue(faceId, out List<IntPair> facePids))
                {
                    ICadPartOccurrence activePartOccurrence = null;
                    int facePid = 0;
                    int partId = 0;
                    // Pairs are tried in list order, each against every candidate, and the first
                    // part-id match wins. Example: pairs [(12, 3), (40, 7)] with candidates
                    // referencing parts 7 and 9. Part 3 matches none and part 7 matches, so face
                    // pid 40 is looked up on the part-7 occurrence.
                    foreach (IntPair idPair in facePids)
                    {
                        facePid = idPair.First();
                        partId = idPair.Second();

                        foreach (ICadPartOccurrence partOccurrence in potentialParentPartOccurrences)
                        {
                            if (partOccurrence.ReferencedPart.Id == partId)
                            {
                                activePartOccurrence = partOccurrence;
                                break;
                            }
                        }

                        // Stopping here keeps facePid and partId at the matching pair's values. If
                        // no pair matched, they hold the last pair's values, which is the partId
                        // the error below logs.
                        if (activePartOccurrence != null)
                        {
                            break;
                        }
                    }

                    if (activePartOccurrence != null)
                    {
                        // The face is looked up on the shared referenced part, but the id is built
                        // from the face together with the occurrence, so the association names
                        // this one instance of the part.
                        ICadFace associatedFace = activePartOccurrence.ReferencedPart.FindBrepFaceByPid(facePid);
                        if (associatedFace != null)
                        {
                            CoreEntityId gdtAnnotationId = CoreEntityIdFactory.CreateCoreEntityId(associatedFace, activePartOccurrence);

                            logger.Log(LogLevel.Information, "Adding association: pmi (" + gdtAnnotation.PublishedName + " = " + gdtAnnotation.Id + ") is associated with " + faceId + " of type " + NXEntityType.Face + " and coreEntityId: " + gdtAnnotationId);
                            gdtAnnotation.AddGdtAssociation(gdtAnnotationId);
                        }
                        else
                        {
                            logger.Log(LogLevel.Error, "CadPart " + activePartOccurrence.ReferencedPart + " did not contain face " + facePid + " corresponding to faceId: " + faceId);
                            numAssociatedFacesCouldNotBeFound++;
                            return;
                        }
                    }
                    else
                    {
                        logger.Log(LogLevel.Error, "Unable to find activeOccurrence face of associatedPartId: " + partId);
                        numAssociatedFacesCouldNotBeFound++;
                        return;
                    }
                }
                else
                {
                    // Used when the map is null or lacks faceId: associations cached for this
                    // annotation are matched by occurrence breadcrumb.
                    List<CoreEntityId> cachedAssociations;
                    if (gdtAnnotationToSavedJtAssociations.TryGetValue(gdtAnnotation, out cachedAssociations))
                    {
                        CoreEntityId foundAssociation = null;
                        foreach (CoreEntityId association in cachedAssociations)
                        {
                            // Only cached face entries that carry an occurrence breadcrumb take
                            // part; edge entries and entries without a breadcrumb are passed over.
                            if (association.EntityType == EntityType.Face && association.HasBreadcrumb)
                            {

                                foreach (ICadPartOccurrence occurrence in potentialParentPartOccurrences)
                                {
                                    // A perfect match needs equal length and equal crumbs at every
                                    // position. For example, [1, 4, 2] matches [1, 4, 2] but not
                                    // [1, 4] or [1, 4, 3].
                                    bool perfectMatch = association.OccurrenceBreadcrumb.Count == occurrence.BreadCrumb.Count;
                                    for (int i = 0; perfectMatch && i < association.OccurrenceBreadcrumb.Count; i++)
                                    {
                                        perfectMatch = occurrence.BreadCrumb[i] == association.OccurrenceBreadcrumb[i];
                                    }

                                    if (perfectMatch)
                                    {
                                        foundAssociation = association;
                                        break;
                                    }

                                    // Reached only on the last candidate in the set's enumeration
                                    // order, after that candidate failed the breadcrumb test, and
                                    // only if it references the cached entry's parent part. A new
                                    // id is then built on that occurrence from the face whose pid
                                    // is the cached entity id.
                                    if (occurrence.ReferencedPart.Id == association.ParentId && occurrence == potentialParentPartOccurrences.Last())
                                    {
                                        // hack: this very much is a best guess solution
                                        foundAssociation = CoreEntityIdFactory.CreateCoreEntityId(occurrence.ReferencedPart.FindFaceByPid(association.EntityId), occurrence);
                                        cachedAssociations.Remove(association); // don't want to reuse the same association again.
                                        break;
                                    }
                                }
                                // Both loops end at the first found association, so the cached
                                // list is not enumerated again after the removal inside the inner
                                // loop.
                                if (foundAssociation != null)
                                {
                                    break;
                                }
                            }
                        }

                        // The matched entry is removed so it is not handed to a later call. When
                        // the cache empties, the annotation's key is dropped, and later calls for
                        // that annotation take the not-found branch below.
                        if (foundAssociation != null)
                        {
                            cachedAssociations.Remove(foundAssociation);
                            if (cachedAssociations.Count == 0)
                            {
                                gdtAnnotationToSavedJtAssociations.Remove(gdtAnnotation);
                            }

                            gdtAnnotation.AddGdtAssociation(foundAssociation);
                            return;
                        }
                    }
                    else
                    {
                        // Only a missing cache entry counts as not found here. A cache that exists
                        // but yields no match ends the method with nothing attached and the
                        // counter unchanged.
                        logger.Log(LogLevel.Error, "couldn't find face " + faceId + " in faceIdToKernelFacePid");
                        numAssociatedFacesCouldNotBeFound++;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same selection as HandleFaceAssociation to edges, using
        /// edgeIdToKernelEdgePids and FindEdgeByPid. In addition, each edge attached through the
        /// pid map is recorded under its part id in PartIdToKnownEdgeCurvePids. Every failure path
        /// increments numAssociatedEdgesCouldNotBeFound by one.
        /// </summary>
        private void HandleEdgeAssociation(uint pmiId,
                                           uint edgeId,
                                           HashSet<uint> expectedUniqueEdgeIds,
                                           ICadGdtAnnotation gdtAnnotation,
                                           HashSet<ICadPartOccurrence> potentialParentPartOccurrences,
                                           ref int numAssociatedEdgesCouldNotBeFound,
                                           IReadOnlyDictionary<uint, List<IntPair>> edgeIdToKernelEdgePids)
        {
            using (logger.BeginScope("HandleEdgeAssociation"))
            {

                // Without candidate occurrences the edge cannot be placed on any instance, so it
                // is counted as not found before either lookup.
                if (potentialParentPartOccurrences == null || potentialParentPartOccurrences.Count == 0)
                {
                    logger.Log(LogLevel.Information, $"No associated part occurrences found for edge ID {edgeId}");
                    numAssociatedEdgesCouldNotBeFound++;
                    return;
                }

                if (edgeIdToKernelEdgePids != null && edgeIdToKernelEdgePids.TryGetValue(edgeId, out List<IntPair> edgePids))
                {
                    ICadPartOccurrence activePartOccurrence = null;
                    int edgePid = 0;
                    int partId = 0;
                    // Example: pairs [(5, 2), (9, 6)] with one candidate referencing part 6. Part
                    // 2 matches nothing and part 6 matches, so edge pid 9 is looked up on that
                    // occurrence.
                    foreach (IntPair idPair in edgePids)
                    {
                        edgePid = idPair.First();
                        partId = idPair.Second();

                        foreach (ICadPartOccurrence partOccurrence in potentialParentPartOccurrences)
                        {
                            if (partOccurrence.ReferencedPart.Id == partId)
                            {
                                activePartOccurrence = partOccurrence;
                                break;
                            }
                        }

                        // On no match, edgePid and partId keep the last pair's values; that partId
                        // is what the error below reports.
                        if (activePartOccurrence != null)
                        {
                            break;
                        }
                    }

                    if (activePartOccurrence != null)
                    {
                        IEdgeCurve associatedEdge = activePartOccurrence.ReferencedPart.FindEdgeByPid(edgePid);
                        if (associatedEdge != null)
                        {
                            // The id combines the edge with the chosen occurrence, so the
                            // association targets this one instance of the referenced part.
                            CoreEntityId gdtAnnotationId = CoreEntityIdFactory.CreateCoreEntityId(associatedEdge, activePartOccurrence);

                            logger.Log(LogLevel.Information, "Adding association: pmi (" + gdtAnnotation.PublishedName + " = " + gdtAnnotation.Id + ") is associated with " + edgeId + " of type " + NXEntityType.Edge + " and coreEntityId: " + gdtAnnotationId);

                            // The per-part set is created on first use and shared by every later
                            // call for the same part id, across all occurrences of that part.
                            HashSet<uint> knownEdgeCurvePidsOnPart;
                            if (!PartIdToKnownEdgeCurvePids.TryGetValue(activePartOccurrence.ReferencedPart.Id, out knownEdgeCurvePidsOnPart))
                            {
                                knownEdgeCurvePidsOnPart = new HashSet<uint>();
                                PartIdToKnownEdgeCurvePids.Add(activePartOccurrence.ReferencedPart.Id, knownEdgeCurvePidsOnPart);
                            }
                            // EdgePid is stored as uint. Because the set ignores duplicates, an
                            // edge attached by several annotations is recorded once for its part.
                            uint value = (uint)associatedEdge.EdgePid;
                            knownEdgeCurvePidsOnPart.Add(value);
                            gdtAnnotation.AddGdtAssociation(gdtAnnotationId);
                        }
                        else
                        {
                            logger.Log(LogLevel.Error, "CadPart " + activePartOccurrence.ReferencedPart + " did not contain edge " + edgePid + " corresponding to edgeId: " + edgeId);
                            numAssociatedEdgesCouldNotBeFound++;
                            return;
                        }
                    }
                    else
                    {
                        logger.Log(LogLevel.Error, "Unable to find activeOccurrence edge of associatedPartId: " + partId);
                        numAssociatedEdgesCouldNotBeFound++;
                        return;
                    }
                }
                else
                {
                    List<CoreEntityId> cachedAssociations;
                    // Used when the map is null or lacks edgeId: associations cached for this
                    // annotation are searched, as in the face handler.
                    if (gdtAnnotationToSavedJtAssociations.TryGetValue(gdtAnnotation, out cachedAssociations))
                    {
                        CoreEntityId foundAssociation = null;
                        foreach (CoreEntityId association in cachedAssociations)
                        {
                            // Only cached edge entries that carry an occurrence breadcrumb are
                            // compared; face entries stay in the cache for HandleFaceAssociation.
                            if (association.EntityType == EntityType.Edge && association.HasBreadcrumb)
                            {

                                foreach (ICadPartOccurrence occurrence in potentialParentPartOccurrences)
                                {
                                    // Same rule as for faces: equal length and equal crumbs
                                    // position by position count as a perfect match.
                                    bool perfectMatch = association.OccurrenceBreadcrumb.Count == occurrence.BreadCrumb.Count;
                                    for (int i = 0; perfectMatch && i < association.OccurrenceBreadcrumb.Count; i++)
                                    {
                                        perfectMatch = occurrence.BreadCrumb[i] == association.OccurrenceBreadcrumb[i];
                                    }

                                    if (perfectMatch)
                                    {
                                        foundAssociation = association;
                                        break;
                                    }

                                    // As for faces, this applies only to the last candidate in
                                    // enumeration order that references the cached parent part.
                                    // The edge is looked up by the cached entity id used as an
                                    // edge pid.
                                    if (occurrence.ReferencedPart.Id == association.ParentId && occurrence == potentialParentPartOccurrences.Last())
                                    {
                                        // hack: this very much is a best guess solution
                                        foundAssociation = CoreEntityIdFactory.CreateCoreEntityId(occurrence.ReferencedPart.FindEdgeByPid(association.EntityId), occurrence);
                                        cachedAssociations.Remove(association); // don't want to reuse the same association again.
                                        break;
                                    }
                                }
                                if (foundAssociation != null)
                                {
                                    break;
                                }
                            }
                        }

                        // Removing the match keeps one cached association from serving two calls.
                        // An emptied list drops the annotation from
                        // gdtAnnotationToSavedJtAssociations, which sends later calls to the error
                        // branch.
                        if (foundAssociation != null)
                        {
                            cachedAssociations.Remove(foundAssociation);
                            if (cachedAssociations.Count == 0)
                            {
                                gdtAnnotationToSavedJtAssociations.Remove(gdtAnnotation);
                            }

                            gdtAnnotation.AddGdtAssociation(foundAssociation);
                            return;
                        }
                    }
                    else
                    {
                        // As with faces, only an annotation with no cache entry is counted here; a
                        // cache that exists but yields no match leaves the counter as it was.
                        logger.Log(LogLevel.Error, "couldn't find edge " + edgeId + " in edgeIdToKernelEdgePid");
                        numAssociatedEdgesCouldNotBeFound++;
                    }
                }
            }
        }
        #endregion
    }
}
