/*
 * Links GD&T annotations read from NX to the entities they refer to in a CAD document. The links
 * can point to component or body occurrences, to supplemental geometry, or to other annotations.
 * Each handler resolves ids through the shared maps cadIdToInstancesMap, cadIdToPmiMap and
 * gdtAnnotationToSavedJtAssociations. It then calls AddGdtAssociation with a CoreEntityId built by
 * CoreEntityIdFactory. Lookups that fail are logged, and some also raise a ref counter owned by
 * the caller. A separate step stores the links each annotation already has in
 * gdtAnnotationToSavedJtAssociations and then clears them. Two helpers cut an id or an instance
 * suffix out of composite annotation names.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService
    {
        /// <summary>
        /// Builds one or more breadcrumb paths that end at the associated component or body. It
        /// resolves each path to an occurrence and adds that occurrence's CoreEntityId to every
        /// annotation in gdtAnnotations. For an assembly occurrence, it adds every part occurrence
        /// beneath it instead. numAssociatedOccurrencesCouldNotBeFound rises once for each body
        /// lookup or occurrence lookup that fails.
        /// </summary>
        private void HandleBodyOrComponentAssociation(ICadDocument cadDocument, IEnumerable<int> nxParentCrumbIds, NXAssociatedEntityInfo entityInfo, ref int numAssociatedOccurrencesCouldNotBeFound, List<ICadGdtAnnotation> gdtAnnotations, bool mergeBodies)
        {

            using (logger.BeginScope("HandleBodyOrComponentAssociation, checking association between PMI:" + entityInfo.pmiId + " and instance " + entityInfo.associatedEntityType + " with id:" + entityInfo.associatedEntityId))
            {
                // The parent crumb ids are reversed before being resolved. A null result ends the
                // method with only a warning, and the counter is left unchanged.
                var ownerCrumbPath = GetCorrectCrumbPath(cadDocument, nxParentCrumbIds.Reverse());

                if (ownerCrumbPath == null)
                {
                    logger.Log(LogLevel.Warning, "couldn't find ownerCrumbPath");
                    return;
                }

                var collection = new Collection<CadDocBreadCrumbPath>();
                if (entityInfo.associatedEntityType == NXEntityType.ASSEMBLY)
                {
                    ICadInstance instance;
                    if (!cadIdToInstancesMap.TryGetValue(entityInfo.associatedEntityId, out instance))
                    {
                        logger.Log(LogLevel.Warning, "couldn't find associated component Instance");
                        return;//whatever has been assigned to the componentAssociationMap - not found in the jtDocument
                    }
                    // The owner path is extended directly with the instance id and then its
                    // referenced entity id, so it now ends at the component definition.
                    ownerCrumbPath.AddId(instance.Id);
                    ownerCrumbPath.AddId(instance.ReferencedEntity.Id);
                    collection.Add(ownerCrumbPath);
                }
                else if (entityInfo.associatedEntityType == NXEntityType.BODY)
                {
                    // When bodies are merged, body associations are skipped entirely, and the
                    // counter is not raised.
                    if (mergeBodies)
                    {
                        logger.Log(LogLevel.Information, "MergeBodies is active ==> this association is disabled.");
                        return;
                    }
                    // The last id on the owner path is looked up as an assembly. If no assembly
                    // matches, the null-conditional below yields an empty list.
                    var initialOccurrenceAssembly = (cadDocument.GetProduct()).AssemblyById(ownerCrumbPath.Path.Last());

                    // A body matches when its published name, split on underscores, has the id as
                    // a whole token. For example, "Body_7_2" matches ids 7 and 2 but not 72.
                    List<ICadInstance> bodyInstances = initialOccurrenceAssembly?.Instances.Where((i) => i.PublishedName.Split('_').Contains(entityInfo.associatedEntityId.ToString())).ToList() ?? new List<ICadInstance>();
                    if (bodyInstances.Count == 0)
                    {
                        logger.Log(LogLevel.Warning, "couldn't find correct body instances");
                        numAssociatedOccurrencesCouldNotBeFound += 1;
                        return;//whatever has been assigned to the componentAssociationMap - not found in the jtDocument
                    }
                    foreach (var bodyInstance in bodyInstances)
                    {
                        // Each body gets its own path built from the owner path, so the bodies do
                        // not extend one shared path.
                        CadDocBreadCrumbPath breadCrumb = new CadDocBreadCrumbPath(ownerCrumbPath);
                        breadCrumb.AddId(bodyInstance.Id);
                        breadCrumb.AddId(bodyInstance.ReferencedEntity.Id);
                        collection.Add(breadCrumb);
                    }                    
                }
                else
                {
                    // Entity types other than ASSEMBLY and BODY add no associations and are not
                    // counted.
                    return;
                }



                // Each path that does not resolve to an occurrence adds one to the counter, and
                // the loop moves on to the next path.
                foreach (var breadCrumb in collection)
                {
                    var occurrenceInstance = cadDocument.GetProduct().OccurrenceByBreadcrumb(breadCrumb.Path);

                    if (occurrenceInstance == null)
                    {
                        logger.Log(LogLevel.Warning, "couldn't find occurrence instance from crumbpath");
                        numAssociatedOccurrencesCouldNotBeFound += 1;
                        continue;
                    }

                    if (occurrenceInstance is ICadPartOccurrence)
                    {
                        var coreEntityId = CoreEntityIdFactory.CreateCoreEntityId(occurrenceInstance);
                        foreach (var gdtAnnotation in gdtAnnotations)
                        {
                            gdtAnnotation.AddGdtAssociation(coreEntityId);
                        }
                    }

                    // An assembly occurrence is not linked directly. Instead, every part
                    // occurrence that GetAllPartOccurrences collects under it is linked to every
                    // annotation.
                    var asmOccurrence = occurrenceInstance as ICadAssemblyOccurrence;
                    if (asmOccurrence != null)
                    {
                        List<ICadPartOccurrence> occurrencesToRelateTo = new List<ICadPartOccurrence>();
                        GetAllPartOccurrences(asmOccurrence, occurrencesToRelateTo);

                        foreach (var childOccurrence in occurrencesToRelateTo)
                        {
                            var coreEntityId = CoreEntityIdFactory.CreateCoreEntityId(childOccurrence);
                            foreach (var gdtAnnotation in gdtAnnotations)
                            {
                                logger.Log(LogLevel.Debug, "Adding association: pmi (" + gdtAnnotation.Name + " = " + gdtAnnotation.Id + ") is associated with " + childOccurrence.Id + " of type " + childOccurrence.TypeOfEntity + " and coreEntityId: " + coreEntityId);
                                gdtAnnotation.AddGdtAssociation(coreEntityId);
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Links annotations to the supplemental geometry found for the associated entity id. Only
        /// geometry owned by the same component as the owner instance is linked.
        /// </summary>
        private void HandleSupplementalGeometryAssociation(int ownerInstanceId, ref int numAssociatedReferenceCouldNotBeFound, List<ICadGdtAnnotation> gdtAnnotations, NXAssociatedEntityInfo entityInfo)
        {
            using (logger.BeginScope("HandleSupplementalGeometryAssociation"))
            {
                ICadInstance cadInstance;
                // An unknown owner instance ends the method silently, without counting a failure.
                if (!cadIdToInstancesMap.TryGetValue((uint)ownerInstanceId, out cadInstance))
                {
                    return;
                }

                var ownerComponent = cadInstance.ReferencedEntity;
                var supplementalGeometry = GetAssociatedSupplementalGeometry(entityInfo.associatedEntityId);
                if (supplementalGeometry == null)
                {
                    // Only a null result from GetAssociatedSupplementalGeometry is counted as a
                    // failure. An empty result simply adds nothing.
                    numAssociatedReferenceCouldNotBeFound += 1;
                    return;
                }

                foreach (var g in supplementalGeometry)
                {
                    // Geometry owned by other components is skipped. For example, with owner
                    // component id 5, only items whose OwnerComponentId is 5 are linked.
                    if (g.OwnerComponentId != ownerComponent.Id)
                    {
                        continue;
                    }
                    var coreEntityId = CoreEntityIdFactory.CreateCoreEntityId(g);
                    foreach (var gdtAnnotation in gdtAnnotations)
                    {
                        logger.Log(LogLevel.Debug, "entityInfo.associatedEntityId = " + entityInfo.associatedEntityId);
                        logger.Log(LogLevel.Debug, "Adding association: pmi (" + gdtAnnotation.Name + " = " + gdtAnnotation.Id + ") is associated with " + g.Id + " of type " + g.TypeOfEntity + " and coreEntityId: " + coreEntityId);
                        gdtAnnotation.AddGdtAssociation(coreEntityId);
                    }
                }
            }
        }

        /// <summary>
        /// Links each annotation found under pmiId to each annotation found under
        /// associatedEntityId. With 2 and 3 annotations this makes 6 AddGdtAssociation calls. A
        /// null result from either lookup adds one to the counter and ends the method.
        /// </summary>
        private void HandleGdtToGdtAssociation(int ownerInstanceId, ref int numGdtAssociationsCouldNotBeFound, NXAssociatedEntityInfo entityInfo)
        {
            using (logger.BeginScope("HandleGdtToGdtAssociation for entity " + entityInfo.associatedEntityId + " to be associated with 1 annotation"))
            {
                ICadInstance instance;
                // An unknown owner instance ends the method without counting a failure.
                if (!cadIdToInstancesMap.TryGetValue((uint)ownerInstanceId, out instance))
                {
                    return;
                }

                var ownerComponent = instance.ReferencedEntity;

                var pmiAnnotations = GetAnnotations(entityInfo.pmiId);//gdt annotation that is association with something
                var gdtAssociatedEntities = GetAnnotations(entityInfo.associatedEntityId);// the gdt thing is associated with this gdt                
                if (pmiAnnotations == null)
                {
                    numGdtAssociationsCouldNotBeFound += 1;
                    logger.Log(LogLevel.Debug, "NO pmiAnnotationss");
                    return;
                }

                if (gdtAssociatedEntities == null)
                {
                    numGdtAssociationsCouldNotBeFound += 1;
                    logger.Log(LogLevel.Debug, "NO associated GDTs");
                    return;
                }


                logger.Log(LogLevel.Debug, "found " + pmiAnnotations.Count() + " annotations associated with entity " + entityInfo.pmiId);
                logger.Log(LogLevel.Debug, "found " + gdtAssociatedEntities.Count() + " annotations associated with entity " + entityInfo.associatedEntityId);


                foreach (ICadGdtAnnotation a in pmiAnnotations)
                {
                    using (logger.BeginScope("considering " + a.Id + " = (" + a + ") with OwnerComponentId: " + a.OwnerComponentId.ToString()))
                    {
                        foreach (ICadGdtAnnotation associatedAnnotation in gdtAssociatedEntities)
                        {
                            logger.Log(LogLevel.Debug, "adding GDT Association with " + associatedAnnotation.Id + " = (" + associatedAnnotation + ")");

                            CoreEntityId associatedCoreId = CoreEntityIdFactory.CreateCoreEntityId(associatedAnnotation);
                            a.AddGdtAssociation(associatedCoreId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the distinct pmi ids from all association infos of all components. For every
        /// annotation stored under those ids, it saves the annotation's current associations and
        /// then clears them.
        /// </summary>
        private void RemoveExistingGdtAssociationsForGdtAssociationsBroughtViaNXOpen(ICadDocument cadDocument)
        {
            using (logger.BeginScope("RemoveExistingGdtAssociationsForGdtAssociationsBroughtViaNXOpen"))
            {
                // With no association infos, nothing is saved or cleared.
                if ((this.componentIdToAssociationInfos == null) || (this.componentIdToAssociationInfos.Count < 1))
                {
                    return;
                }

                HashSet<uint> pmiEntityIdsToRemoveGDTAssociationFor = new HashSet<uint>();

                foreach (var assocInfoList in this.componentIdToAssociationInfos.Values)
                {
                    foreach (var parserAssocInfo in assocInfoList)
                    {
                        // The HashSet makes sure a pmi id listed by several components or infos is
                        // handled only once.
                        pmiEntityIdsToRemoveGDTAssociationFor.Add(parserAssocInfo.pmiId);
                    }
                }

                if (pmiEntityIdsToRemoveGDTAssociationFor.Count > 0)
                {
                    foreach (uint pmiEntityId in pmiEntityIdsToRemoveGDTAssociationFor)
                    {
                        List<ICadGdtAnnotation> pmis = null;
                        if (this.cadIdToPmiMap.TryGetValue(pmiEntityId, out pmis))
                        {
                            // Every annotation for the id is saved and cleared.
                            foreach (var annotation in pmis)
                            {
                            if (annotation.GdtAssociationCount > 0)
                            {
                                //we want to store the gdt associations from the SE parts, so that we can restore them after they have been replaced by the ones from NX (due to reparsing an nx model)
                                //NOTE: if we end up indirectly calling Remove from ChangeManager (when analyzing changes) while there is a viewpoint loaded- then the gdt associations that we store here will be lost- unless we listen to the ChangeMade event - and add the annotations and its association info to this map
                                List<CoreEntityId> jtAssociationList;
                                // Saved lists are kept across calls. A later call appends to the
                                // annotation's existing list and skips ids that are already
                                // stored.
                                if (!gdtAnnotationToSavedJtAssociations.TryGetValue(annotation, out jtAssociationList))
                                {
                                    jtAssociationList = new List<CoreEntityId>();
                                    gdtAnnotationToSavedJtAssociations.Add(annotation, jtAssociationList);
                                }
                                foreach (var association in annotation.GdtAssociations)
                                {
                                    if (!jtAssociationList.Contains(association))
                                    {
                                        jtAssociationList.Add(association);
                                    }
                                }
                            }
                            // Clearing happens even when nothing was saved, so every annotation
                            // under a collected id ends with no associations.
                            annotation.ClearGdtAssociations();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the text after the last space and cuts it at the last underscore, then parses it
        /// as an unsigned id. For example, "Note 42_18" gives 42.
        /// </summary>
        private uint getNXEntityIdFromCompositeAnnotationName(string compositeName)
        {
            //composite NX PMI names are the entityType_ + entityId +"_" + instanceId
            //e.g. GDT_1_18 is entity GDT_1 associated with instance 18
            int entityIdBegin = compositeName.LastIndexOf(" ") + 1;
            int entityIdEnd = compositeName.LastIndexOf("_");
            // If no underscore follows the last space, the text runs to the end of the name. For
            // example, "Note 42" gives 42.
            if (entityIdEnd < entityIdBegin)
            {
                entityIdEnd = compositeName.Length;
            }
            uint nxEntityId = 0;
            try
            {
                // A segment that is not numeric, empty or negative throws here. The catch logs the
                // error and the method returns 0.
                nxEntityId = UInt32.Parse(compositeName.Substring(entityIdBegin, entityIdEnd - entityIdBegin));
            }
            catch (Exception e)
            {
                logger.Log(LogLevel.Error, "failed to get entityId from compositeName: " + compositeName + ", error: " + e.Message);
                nxEntityId = 0; //an id of 0 when looking these up in store map will prevent set index errors
            }
            return nxEntityId;
        }

        /// <summary>
        /// Returns the part of the name that starts at its last underscore, not the one after the
        /// last space.
        /// </summary>
        private string getInstanceStringFromCompositeAnnotationName(string name)
        {
            //composite NX PMI names are the entityType_ + entityId +"_" + instanceId
            //e.g. GDT_1_18 is entity GDT_1 associated with instance 18
            int instanceIdBegin = name.LastIndexOf(" ") + 1;
            int instanceIdEnd = name.LastIndexOf("_");
            if (instanceIdEnd < instanceIdBegin)
            {
                instanceIdEnd = name.Length;
            }
            // The underscore itself is kept, so "Note 42_18" gives "_18". When no underscore
            // follows the last space, the start index is the name's length and the result is an
            // empty string.
            return name.Substring(instanceIdEnd);
        }
    }
}
