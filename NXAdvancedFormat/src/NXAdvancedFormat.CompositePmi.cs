/*
 * Merges separately imported NX PMI annotations and supplemental geometry into composite GD&T
 * annotations, then rechecks the face, edge and datum associations of every annotation in the
 * product. HandleCompositePMIGeometryAsAssociations walks the component-to-composite map and
 * resolves each composite's note and curve ids through cadIdToPmiMap, cadIdToGroupIdMap and
 * groupIdToCadIdToSupplGeomMap. It hands the resulting lists to BuildCompositeAnnotation, which
 * creates the composite, moves the children's primitives and view visibility onto it, and removes
 * the children from the owning component. The new composite is then registered back in
 * cadIdToPmiMap under the entity id taken from its name. ValidateOrDeleteExistingPMIAssociations
 * separately remaps, keeps or drops each annotation's associations using the pid tables
 * PartToKnownFacePids and PartToKnownEdgePids. CollectAssociatedParts gathers the parts behind a
 * set of occurrences into a set the caller owns.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService
    {
        /// <summary>
        /// Creates a Composite semantic PMI from a collection of individual GD&T (including datums) and supplemental geometry
        /// </summary>
        /// <param name="cadDoc">The ICadDocument in which to place the constructed Composite</param>
        /// <param name="pmiAnnotations">The Individual pieces of PMI to crearte a composite of</param>
        /// <param name="supplementalGeoms">The Supplemental Geometry to add to the new composite</param>
        /// <param name="compositeName">The Name of the composite</param>
        private ICadGdtAnnotation BuildCompositeAnnotation(ICadDocument cadDoc, List<ICadGdtAnnotation> pmiAnnotations, List<ICadSupplementalGeometry> supplementalGeoms, string compositeName, uint nxComponentId)
        {
            // The scope text records the composite name and the sizes of both input lists, so
            // every log line below can be tied to one composite.
            using (logger.BeginScope("BuildCompositeAnnotation for " + compositeName + " with " + pmiAnnotations.Count + " annotations and " + supplementalGeoms.Count + " supplementalGeoms"))
            {
                ICadGdtAnnotation gdt = null;
                // nxComponentId and the value 101 only reach the cadId when pmiAnnotations is
                // empty; otherwise both are replaced by values parsed from the first annotation's
                // SourceCadId.
                string partIdString = nxComponentId.ToString(CultureInfo.InvariantCulture);

                int entityType = 101; // 101 is "instance" type in our parser
                string occurrencePidString = entityType.ToString(CultureInfo.InvariantCulture);

                // The owner is the first annotation's component, else the first supplemental
                // geometry's component, else the product's root component for export; the
                // composite is created on and later added to this component, and only its views
                // are searched for child fingerprints.
                ICadDagComponent owningComponent = (pmiAnnotations.Count > 0) ? pmiAnnotations[0].OwnerComponent : (supplementalGeoms.Count > 0) ? supplementalGeoms[0].OwnerComponent : cadDoc.GetProduct().RootComponentForExport;

                if (pmiAnnotations.Count > 0)
                {
                    // SourceCadId is expected to start with "=[" and hold at least two commas.
                    // Example: "=[12,34,56..." gives firstCommaIndex 4 and secondCommaIndex 7, so
                    // the occurrence id is Substring(5, 2) = "34" and the part id is Substring(2,
                    // 2) = "12".
                    int firstCommaIndex = pmiAnnotations[0].SourceCadId.IndexOf(',');
                    int secondCommaIndex = pmiAnnotations[0].SourceCadId.IndexOf(',', firstCommaIndex + 1);
                    occurrencePidString = pmiAnnotations[0].SourceCadId.Substring(firstCommaIndex + 1, secondCommaIndex - firstCommaIndex - 1);
                    // Math.Max clamps the length to zero when the first comma falls before index 2
                    // or is absent, giving an empty part id rather than a negative length.
                    partIdString = pmiAnnotations[0].SourceCadId.Substring(2, Math.Max(0, firstCommaIndex - 2)); // slice off "=[" prefix
                }

                uint nxEntityId = 0;
                // The third field of the cadId comes from the composite name, not from the
                // children; HandleCompositePMIGeometryAsAssociations parses the same name again to
                // key the composite in cadIdToPmiMap.
                nxEntityId = getNXEntityIdFromCompositeAnnotationName(compositeName);

                string compositeInstanceString = getInstanceStringFromCompositeAnnotationName(compositeName);
                // The cadId uses the same "=[part,occurrence,entity..." layout that the slicing
                // above reads from child annotations.
                string cadId = "=[" + partIdString + "," + occurrencePidString + "," + nxEntityId.ToString() + compositeInstanceString + "(pid);60(type)]=";
                
                logger.LogInformation("created NEW gdtId: " + cadId + " for composite: " + compositeName);

                // AddGdt is called on the new composite only after every child has been removed
                // below.
                gdt = owningComponent.CreateCadGdtAnnotation(cadId, GdtType.COMPOSITE);
                gdt.Name = compositeName;
                gdt.PublishedName = compositeName;

                // Collects each view of owningComponent in which at least one child fingerprint
                // was found; the composite's own fingerprint is added to exactly these views at
                // the end, so it appears wherever any of its children appeared.
                List<INamedView> viewsCompositeIsVisibleIn = new List<INamedView>();

                // Child primitives are appended through this reference, while bounding boxes are
                // grown through gdt.VisualRepresentation directly.
                IPrimitives primitives = gdt.VisualRepresentation;

                if (pmiAnnotations.Count > 0)
                {
                    // Append all PMI primitives & BBoxes
                    {
                        foreach (ICadGdtAnnotation childGdt in pmiAnnotations)
                        {
                            // Primitives and bounding box are merged from the child into the
                            // composite before the child is removed at the end of this iteration.
                            primitives.AppendPrimitives(childGdt.VisualRepresentation);
                            gdt.VisualRepresentation.GetBBox().Add(childGdt.VisualRepresentation.GetBBox());
                            // replace IDs contained within each visibility fingerprint, for each view for each Composite
                            string originalComponentFingerprintId = childGdt.SourceCadId;
                            foreach (INamedView view in owningComponent.Views)
                            {
                                // Remove old fingerprints, that are about to get deleted
                                TemporaryGdtFingerprint[] componentGdtFingerprints = view.EntitiesToShow.OfType<TemporaryGdtFingerprint>().ToArray();
                                foreach (TemporaryGdtFingerprint componentGdtPrint in componentGdtFingerprints)
                                {
                                    // A fingerprint belongs to this child when its GdtId equals
                                    // the child's SourceCadId; only those are removed, and
                                    // fingerprints of other annotations in the view are left in
                                    // place.
                                    if (componentGdtPrint.GdtId.Equals(originalComponentFingerprintId))
                                    {
                                        if (!viewsCompositeIsVisibleIn.Contains(view))
                                        {
                                            viewsCompositeIsVisibleIn.Add(view);
                                        }
                                        view.RemoveEntityToShow(componentGdtPrint);
                                        // A failed removal is only logged; the view is still
                                        // recorded and processing continues with the next
                                        // fingerprint.
                                        if (view.EntitiesToShow.Contains(componentGdtPrint))
                                        {
                                            logger.Log(LogLevel.Error, "Failed to remove " + componentGdtPrint?.ToString() + " from view " + view.Name);
                                        }
                                    }
                                }
                            }

                            // WHY do we remove the children? Answer: becuase we don't want to show the PMIs and the Composite.
                            owningComponent.RemoveGdt(childGdt);
                            // After RemoveGdt the child is checked against the product's
                            // GdtAnnotationsNotDeleted; a child still listed there is only logged,
                            // not retried.
                            if (cadDoc.GetProduct().GdtAnnotationsNotDeleted.Contains(childGdt))
                            {
                                logger.Log(LogLevel.Error, "Failed to delete annotation " + childGdt.Id);
                            }
                        }
                    }
                }

                // Supplemental geometry goes through the same merge, fingerprint removal and
                // deletion as the annotations, but matches
                // TemporarySupplementalGeometryFingerprint entries on SupplementalGeometryId;
                // views found here join the same visibility list.
                if (supplementalGeoms.Count > 0)
                {
                    foreach (ICadSupplementalGeometry childGeom in supplementalGeoms)
                    {
                        primitives.AppendPrimitives(childGeom.VisualRepresentation);
                        gdt.VisualRepresentation.GetBBox().Add(childGeom.VisualRepresentation.GetBBox());

                        // replace IDs contained within each visibility fingerprint, for each view for each Composite
                        string originalSupplGeomFingerprintId = childGeom.SourceCadId;
                        foreach (INamedView view in owningComponent.Views)
                        {
                            // Remove old fingerprints, that are about to get deleted
                            TemporarySupplementalGeometryFingerprint[] componentSupplGeomFingerprints = view.EntitiesToShow.OfType<TemporarySupplementalGeometryFingerprint>().ToArray();
                            foreach (TemporarySupplementalGeometryFingerprint componentSupplGeomFingerprint in componentSupplGeomFingerprints)
                            {
                                if (componentSupplGeomFingerprint.SupplementalGeometryId.Equals(originalSupplGeomFingerprintId))
                                {
                                    if (!viewsCompositeIsVisibleIn.Contains(view))
                                    {
                                        viewsCompositeIsVisibleIn.Add(view);
                                    }
                                    view.RemoveEntityToShow(componentSupplGeomFingerprint);
                                    if (view.EntitiesToShow.Contains(componentSupplGeomFingerprint))
                                    {
                                        logger.Log(LogLevel.Error, "Failed to remove " + componentSupplGeomFingerprint?.ToString() + " from view " + view.Name);
                                    }
                                }
                            }
                        }

                        // WHY do we remove the children? Answer: becuase we don't want to show the PMIs and the Composite.
                        owningComponent.RemoveSupplementalGeometry(childGeom);
                        // SupplementalGeometryNotDeleted plays the same role here as
                        // GdtAnnotationsNotDeleted does for annotations.
                        if (cadDoc.GetProduct().SupplementalGeometryNotDeleted.Contains(childGeom))
                        {
                            logger.Log(LogLevel.Error, "Failed to delete supplementalGeom " + childGeom.Id);
                        }
                    }
                }
                
                // The composite is added only after both child loops, and its TemporaryFingerprint
                // is read below after AddGdt rather than before.
                owningComponent.AddGdt(gdt);
                logger.Log(LogLevel.Information, "After append, composite has " + gdt.VisualRepresentation.PrimitiveGroupCount + " primitive groups");
                logger.Log(LogLevel.Information, "Just created a compositeAnnotation with GdtId: " + cadId + " =?= " + gdt.SourceCadId + " compositeId: " + gdt.Id);
                logger.Log(LogLevel.Information, "composite (" + compositeName + " = " + gdt.Id + ") is visible in " + viewsCompositeIsVisibleIn.Count + " views and has temporaryFingerprint: " + gdt.TemporaryFingerprint?.ToString() + "\n");
                
                // Add it to the views
                foreach (INamedView view in viewsCompositeIsVisibleIn)
                {
                    // Each collected view gets the composite's fingerprint in its EntitiesToShow
                    // and is also passed to AddEntityToShowLocal; with no collected views the
                    // composite is added to the component but no view is updated.
                    view.AddEntityToShow(gdt.TemporaryFingerprint);
                    AddEntityToShowLocal(view, gdt);
                }
                return gdt;
            }
        }


        private void HandleCompositePMIGeometryAsAssociations(ICadDocument cadDocument)
        {
            // For every composite recorded per NX component, resolves its note ids to annotations
            // and its curve ids to grouped supplemental geometry, builds the composite and
            // registers it in cadIdToPmiMap; afterwards it may strip all supplemental geometry
            // from the product, and it always rebuilds the occurrence tree.
            using (logger.BeginScope("HandleCompositePMIGeometryAsAssociations"))
            {
                int numComposites = 0;

                // The outer key is the NX component id passed to BuildCompositeAnnotation as
                // nxComponentId; the inner key is the composite name.
                foreach (KeyValuePair<uint, Dictionary<string, CompositePMI>> kvp in componentIdToAnnotationNameToCompositeMap)
                {
                    uint componentId = kvp.Key;
                    foreach (KeyValuePair<string, CompositePMI> kvpNameToComposite in kvp.Value)
                    {
                        string compositeName = kvpNameToComposite.Key;
                        CompositePMI compositePmi = kvpNameToComposite.Value;
                        numComposites++;

                        using (logger.BeginScope("Composite Name: " + compositeName))
                        {
                            // We have to collect up all the JT info that goes into making
                            // this particular composite (which spans multiple JT objects)
                            // And then join them all together.
                            // We can do this by builing a list of all the notes and curves that
                            // we need to grab info from, and then iterate through that list to find the needed entities.

                            List<uint> notes = new List<uint>(compositePmi.noteIds);
                            // Both id lists are copied out of compositePmi into new lists before
                            // use.
                            List<uint> curves = new List<uint>(compositePmi.curveIds);

                            logger.Log(LogLevel.Information,  "Collecting annotations: pmiList has " + notes.Count + " entries, supplList has " + curves.Count + " entries");

                            List<ICadGdtAnnotation> annotationsList = new List<ICadGdtAnnotation>();
                            // Note ids without an entry in cadIdToPmiMap are skipped silently, and
                            // one id can contribute several annotations because the map holds a
                            // list per id.
                            foreach (uint gdtId in notes)
                            {
                                List<ICadGdtAnnotation> foundPmis = new List<ICadGdtAnnotation>();
                                if (cadIdToPmiMap.TryGetValue(gdtId, out foundPmis))
                                {
                                    annotationsList.AddRange(foundPmis);
                                }
                            }

                            List<ICadSupplementalGeometry> supplementalGeometryList = new List<ICadSupplementalGeometry>();
                            // foundGroupIds is reset per composite, so a group is taken at most
                            // once within one composite but can feed several composites.
                            List<uint> foundGroupIds = new List<uint>();
                            using (logger.BeginScope("Collecting Groups"))
                            {
                                foreach (uint gssId in curves)
                                {
                                    uint groupId;
                                    // Look in cadIdToGroupIdMap ... XX_YY_ZZ is for group XX_YY
                                    if (cadIdToGroupIdMap.TryGetValue(gssId, out groupId) // Is this entity part of a group?
                                            && !foundGroupIds.Contains(groupId))          // Is this a new group?
                                    {
                                        logger.Log(LogLevel.Information, "GroupId: " + groupId.ToString());
                                        // Need to collect all the geometry in the group, so look it up.
                                        // Do everything as a group, even just one member, for consistancy.
                                        // After getting the group, add all of it's primitive Groups to the PMI Composite.
                                        foundGroupIds.Add(groupId);
                                        // Only the members stored under the first curve id that
                                        // hits a group are added; later curve ids of the same
                                        // group are skipped by the foundGroupIds check. Example:
                                        // curves 5 and 6 both mapping to group 2 add only
                                        // groupIdToCadIdToSupplGeomMap[2][5]. Both dictionaries
                                        // are indexed directly, so gssId must be present under
                                        // groupId.
                                        List<ICadSupplementalGeometry> members = groupIdToCadIdToSupplGeomMap[groupId][gssId];
                                        supplementalGeometryList.AddRange(members);
                                    }
                                }
                            }

                            // The logged figure is the number of distinct groups, not the number
                            // of supplemental geometry entries collected.
                            logger.Log(LogLevel.Information, compositeName + " consists of " + 
                                annotationsList.Count + " annotations and "  + 
                                foundGroupIds.Count + " curveGroups");

                            // BuildCompositeAnnotation removes every collected child from the
                            // owning component, so after this call the children exist only as
                            // parts of the composite's visual representation.
                            ICadGdtAnnotation compositeAnn = BuildCompositeAnnotation(cadDocument, 
                                annotationsList,
                                supplementalGeometryList,
                                compositeName,
                                componentId);

                            // The name was set to compositeName, so this yields the entity id
                            // embedded in the composite's cadId; the composite is appended to any
                            // list already stored under that id rather than replacing it.
                            uint compositeCadId = getNXEntityIdFromCompositeAnnotationName(compositeAnn.Name);
                            List<ICadGdtAnnotation> cadIdAnnots;
                            if (!cadIdToPmiMap.TryGetValue(compositeCadId, out cadIdAnnots))
                            {
                                cadIdAnnots = new List<ICadGdtAnnotation>();
                                cadIdToPmiMap.Add(compositeCadId, cadIdAnnots);
                            }
                            cadIdAnnots.Add(compositeAnn);
                        }
                    }
                }

                // The flag is cleared at the end of this block, so the deletion runs at most once
                // until something sets it again.
                if (needToDeleteSupplementalGeometryAfterCompositePMIsAreCreated)
                {
                    // Remove all the supplemental geometry
                    ICadProduct prod = cadDocument.GetProduct();
                    // ToList takes a snapshot of the product's supplemental geometry so removals
                    // from components do not alter the sequence being enumerated.
                    foreach (ICadSupplementalGeometry suppl in prod.SupplementalGeometry.ToList())
                    {
                        // We need to remove supplemental geometry from whatever component owns them
                        int parentCompId = suppl.OwnerComponentId;
                        var component = prod.ComponentById(parentCompId);
                        // Geometry whose owner id does not resolve to a component is skipped
                        // through the null-conditional call.
                        component?.RemoveSupplementalGeometry(suppl);
                    }

                    // Since we just got rid of all of the supplemental geometry, set the import prefs to not import them.
                    nxAdvImportPrefs.SupplementalGeometryImportScope = EScope.NONE;
                    // Both preference objects are set to EScope.NONE so they match the product,
                    // which now holds no supplemental geometry.
                    nxAdvancedImportOptions.SupplementalGeometryImportScope = EScope.NONE;

                    needToDeleteSupplementalGeometryAfterCompositePMIsAreCreated = false;
                }


                // Rebuild occurrences so PMIs get oriented
                cadDocument.GetProduct().RebuildOccurrenceTree();

                // numComposites counts every map entry processed, including composites built from
                // empty lists.
                logger.Log(LogLevel.Information, "numComposites: " + numComposites);
            }
        }

        private void CollectAssociatedParts(HashSet<ICadPartOccurrence> associatedPartOccurrences, ref HashSet<ICadPart> associatedParts)
        {
            // Adds the referenced part of every occurrence to associatedParts, which keeps its
            // earlier contents; occurrences with no referenced part are logged and skipped, and a
            // part reached through several occurrences is stored once.
            foreach (ICadPartOccurrence occ in associatedPartOccurrences)
            {
                ICadPart part = occ.ReferencedPart;

                if (part != null)
                {
                    if (!associatedParts.Contains(part))
                    {
                        associatedParts.Add(part);
                    }
                }
                else
                {
                    logger.Log(LogLevel.Error, "failed to find a referencedPart");
                }
            }
        }

        private void ValidateOrDeleteExistingPMIAssociations(ICadDocument cadDocument, Dictionary<ICadPart, IKernelPart> cadPartToKernelPart, ref ICadKernel kernel, bool mergeBodies)
        {
            using (logger.BeginScope("ValidateOrDeleteExistingPMIAssociations"))
            {
                // Runs in two passes: the first gathers the parts referenced by face and edge
                // associations, the second rewrites, keeps or drops each association of every
                // annotation against the pid tables for those parts.
                ICadProduct prod = cadDocument.GetProduct();
                // PartIdToKnownEdgeCurvePids starts empty on every call.
                PartIdToKnownEdgeCurvePids.Clear();

                // parentIdToPart and associatedParts are filled together, so a part is entered
                // under the first ParentId seen for it; a later ParentId for the same part is not
                // added to parentIdToPart.
                Dictionary<int, ICadPart> parentIdToPart = new Dictionary<int, ICadPart>();
                HashSet<ICadPart> associatedParts = new HashSet<ICadPart>();
                foreach (ICadGdtAnnotation annot in prod.GdtAnnotations)
                {
                    if (annot.GdtAssociationCount > 0)
                    {
                        foreach (CoreEntityId core in annot.GdtAssociations)
                        {
                            // Only face and edge associations that carry a parent id contribute
                            // parts; part-level and other association types are ignored in this
                            // pass.
                            if (core.EntityType == EntityType.PID_BODY_EDGE || core.EntityType == EntityType.PID_BODY_FACE)
                            {
                                if (core.HasParentId)
                                {
                                    // A ParentId that PartById cannot resolve leaves no entry, so
                                    // every face or edge association under it is removed in the
                                    // second pass.
                                    ICadPart part = prod.PartById(core.ParentId);
                                    if (part != null && !associatedParts.Contains(part))
                                    {
                                        parentIdToPart.Add(core.ParentId, part);
                                        associatedParts.Add(part);
                                    }
                                }
                            }
                        }
                    }
                }

                // precompleate pids.
                GetPartToAllKernelFaces(associatedParts, cadPartToKernelPart, ref kernel);
                // These calls run before the scan because the scan reads pids from
                // PartToKnownFacePids and PartToKnownEdgePids for the parts gathered above.
                GetPartToAllKernelEdges(associatedParts, cadPartToKernelPart, ref kernel);


                // verify associations are still valid
                int totalAssociationCount = 0;
                // The annotations are snapshotted so the datum search below can compare against
                // every annotation while associations are being changed.
                ICadGdtAnnotation[] annots = prod.GdtAnnotations.ToArray();

                logger.Log(LogLevel.Information, "Scanning incoming annotations from JT:");

                foreach (ICadGdtAnnotation annot in annots)
                {
                    logger.Log(LogLevel.Information, annot.PublishedName + " has " + annot.GdtAssociations.Count<CoreEntityId>() + " associations");

                    List<CoreEntityId> coreEntitiesToRemove = new List<CoreEntityId>();
                    CoreEntityId[] annotCoreEntities = annot.GdtAssociations.ToArray();
                    // Associations are not changed while iterating: replacements are keyed by the
                    // old CoreEntityId in coreEntitiesToAdd and removals collected in
                    // coreEntitiesToRemove, then applied after the loop. An association placed in
                    // neither stays as it is.
                    Dictionary<CoreEntityId, CoreEntityId> coreEntitiesToAdd = new Dictionary<CoreEntityId, CoreEntityId>();

                    foreach (CoreEntityId core in annotCoreEntities)
                    {
                        // if core is part and is associated with a datum, search for datum & associate datim.
                        if (core.EntityType == EntityType.PID_PART
                            && annot.GdtType == GdtType.DATUM_FEATURE)
                        {
                            // For a datum feature, a part-level association is remapped to the
                            // datum target or identifier whose Id equals the association's
                            // EntityId and whose owner component equals its ParentId; the first
                            // match wins. Without a match the association is left unchanged, and
                            // continue keeps it out of the face and edge handling.
                            foreach (ICadGdtAnnotation otherAnnot in annots)
                            {
                                if (core.EntityId == otherAnnot.Id
                                    && core.ParentId == otherAnnot.OwnerComponentId)
                                {
                                    if (otherAnnot.GdtType == GdtType.DATUM_TARGET
                                        || otherAnnot.GdtType == GdtType.DATUM_IDENTIFIER)
                                    {
                                        CoreEntityId newEntityId = CoreEntityIdFactory.CreateCoreEntityId(otherAnnot);
                                        // Add the new core entity
                                        coreEntitiesToAdd.Add(core, newEntityId);
                                        break;
                                    }
                                }
                            }
                            continue;
                        }

                        if (core.EntityType == EntityType.PID_BODY_EDGE
                            || core.EntityType == EntityType.PID_BODY_FACE)
                        {
                            // Face and edge associations follow one path: find the parent part,
                            // map the old entity id to a pid, choose an occurrence, and look the
                            // pid up again on that occurrence's part.
                            int parentPartId = core.ParentId;
                            ICadPart parentPart;
                            if (parentIdToPart.TryGetValue(parentPartId, out parentPart))
                            {
                                // -1 marks an entity id absent from the part's pid table; since
                                // the test below is greater than zero, a pid of 0 is treated the
                                // same way.
                                int oldPidOfCoreEntity = -1;

                                if (core.EntityType == EntityType.PID_BODY_FACE)
                                {
                                    Dictionary<uint, IntPair> faceIdsToPids;
                                    IntPair lookupPids;
                                    if (PartToKnownFacePids.TryGetValue(parentPart, out faceIdsToPids))
                                    {
                                        if (faceIdsToPids.TryGetValue((uint)core.EntityId, out lookupPids))
                                        {
                                            // The first value of the stored IntPair is used as the
                                            // pid.
                                            oldPidOfCoreEntity = lookupPids.First();
                                        }
                                    }
                                }
                                else
                                {
                                    Dictionary<uint, IntPair> edgeIdsToPids;
                                    IntPair lookupPids;

                                    if (PartToKnownEdgePids.TryGetValue(parentPart, out edgeIdsToPids))
                                    {
                                        if (edgeIdsToPids.TryGetValue((uint)core.EntityId, out lookupPids))
                                        {
                                            oldPidOfCoreEntity = lookupPids.First();
                                        }
                                    }
                                }

                                if (oldPidOfCoreEntity > 0)
                                {
                                    ICadPartOccurrence chosen = null;

                                    // Find the first one we can see, if there's more than one.
                                    // Might want to choose the one we can see mesh'ly.
                                    if (parentPart.PartOccurrenceCount == 1)
                                    {
                                        // With a single occurrence it is taken directly, without
                                        // checking visibility.
                                        chosen = (ICadPartOccurrence)parentPart.PartOccurrences.First();
                                    }
                                    else
                                    {
                                        // visibleOccs accumulates across views and is never
                                        // cleared, so an occurrence visible in several views can
                                        // be counted more than once. Example: if occurrence A
                                        // alone is visible in the first view showing annot, the
                                        // scan stops with one entry; if that view shows A and B
                                        // the count is 2, later views only raise it, and nothing
                                        // is chosen.
                                        List<ICadComponentOccurrence> visibleOccs = new List<ICadComponentOccurrence>();
                                        foreach (INamedView view in cadDocument.GetProduct().Views)
                                        {
                                            if (IsEntityVisible(view, annot))
                                            {
                                                foreach (ICadComponentOccurrence occ in parentPart.Occurrences)
                                                {
                                                    if (IsEntityVisible(view, occ))
                                                    {
                                                        visibleOccs.Add(occ);
                                                    }
                                                }
                                                if (visibleOccs.Count == 1)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        // Now, we have a list of the parts we can see, if we can only see one, use that one
                                        if (visibleOccs.Count == 1)
                                        {
                                            // Any count other than one leaves chosen null.
                                            chosen = (ICadPartOccurrence)visibleOccs.First();
                                        }

                                    }

                                    // With chosen null the association is neither replaced nor
                                    // removed, so an ambiguous placement keeps the old
                                    // CoreEntityId.
                                    if (chosen != null)
                                    {
                                        if (core.EntityType == EntityType.PID_BODY_FACE)
                                        {
                                            // The pid is searched on the chosen occurrence's
                                            // referenced part and the new id binds the found face
                                            // to that occurrence; a pid with no matching face
                                            // leads to removal.
                                            ICadFace newFace = chosen.ReferencedPart.FindBrepFaceByPid(oldPidOfCoreEntity);
                                            if (newFace != null)
                                            {
                                                CoreEntityId newEntityId = CoreEntityIdFactory.CreateCoreEntityId(newFace, chosen);
                                                coreEntitiesToAdd.Add(core, newEntityId);
                                            }
                                            else
                                            {
                                                logger.Log(LogLevel.Error, "Couldn't find replacementFace for coreEntityId " + core);
                                                coreEntitiesToRemove.Add(core);
                                            }

                                        }
                                        else if (core.EntityType == EntityType.PID_BODY_EDGE)
                                        {
                                            // Edges follow the same rule as faces, using
                                            // FindEdgeByPid.
                                            IEdgeCurve newEdge = chosen.ReferencedPart.FindEdgeByPid(oldPidOfCoreEntity);
                                            if (newEdge != null)
                                            {
                                                CoreEntityId newEntityId = CoreEntityIdFactory.CreateCoreEntityId(newEdge, chosen);
                                                coreEntitiesToAdd.Add(core, newEntityId);
                                            }
                                            else
                                            {
                                                logger.Log(LogLevel.Error, "couldn't find replacement Edge for coreEntityId " + core);

                                                coreEntitiesToRemove.Add(core);
                                            }

                                        }

                                    }
                                }
                                else
                                {
                                    // An entity id with no known pid in the part's table is
                                    // removed.
                                    logger.Log(LogLevel.Error, "Unable to validate the entityId for this parentPart: " + core);

                                    coreEntitiesToRemove.Add(core);
                                }
                            }
                            else
                            {
                                // This is reached when the first pass entered no part under this
                                // ParentId.
                                logger.Log(LogLevel.Error, "Unable to validate the parent part for entityId: " + core);
                                coreEntitiesToRemove.Add(core);
                            }
                        }
                    }

                    // Update CoreEntities
                    foreach (KeyValuePair<CoreEntityId, CoreEntityId> addCoreEntity in coreEntitiesToAdd)
                    {
                        // Each replacement removes the old association before adding the new one,
                        // and removals follow; all changes are applied only after every
                        // association of this annotation has been examined.
                        annot.RemoveGdtAssociation(addCoreEntity.Key);
                        annot.AddGdtAssociation(addCoreEntity.Value);
                    }

                    foreach (CoreEntityId removeCore in coreEntitiesToRemove)
                    {
                        annot.RemoveGdtAssociation(removeCore);
                    }

                    // The count is taken after the updates, so totalAssociationCount sums the kept
                    // and replaced associations across all annotations.
                    int associationCount = annot.GdtAssociations.Count<CoreEntityId>();

                    logger.Log(LogLevel.Information, 
                        "after validation, " + annot.PublishedName + " has " + associationCount + " associations");

                    totalAssociationCount += associationCount;
                }


                ViewToDisplayedEntities.Clear(); // So we don't have duplicates in lists within the view accroding to the namedview file format
                logger.Log(LogLevel.Information, "After Validation, totalAssociationCount is " + totalAssociationCount + " associations incoming from Jt");
            }
        }
    }
}
