/*
 * Applies per-view hide/show states and custom names to an imported CAD document, using lookup
 * maps this partial class holds as shared state (instances, PMI, supplemental geometry groups,
 * views per component). BindViewData walks every component that has views, maps each named view to
 * its global view name, and sends each NXViewHideShowInfo to a handler chosen by entity type. Each
 * handler rebuilds a breadcrumb path with GetCorrectCrumbPath, then does two things: it registers
 * fingerprints on the view through AddEntityToShow, and it records the same entities in
 * ViewToDisplayedEntities through AddEntityToShowLocal so IsEntityVisible can answer later.
 * BindCustomNames separately copies custom names onto matching supplemental geometry.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;



namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService
    {
        /// <summary>
        /// Parts with an Id above highestPartId count as newly imported. With an assembly import or
        /// more than one new part, the part is resolved through cadIdToInstancesMap by componentId.
        /// Otherwise the single new part is returned directly. It returns null when the component
        /// is unknown, when its assembly has no instance list, or when the instance references
        /// neither an assembly nor a part.
        /// </summary>
        private ICadPart GetAssociatedCadPart(ICadDocument cadDocument, int highestPartId, uint componentId)
        {
            // The query is lazy, so Count() below enumerates Parts. For example, with
            // highestPartId 10 and parts 11 and 12 present, the count is 2 and the map branch is
            // taken.
            IEnumerable<ICadPart> resultSet = cadDocument.GetProduct().Parts.Where(s => s.Id > highestPartId);
            ICadPart associatedPart = null;
            if (IsAssemblyImport || resultSet.Count() > 1)
            {
                if(!cadIdToInstancesMap.ContainsKey(componentId))
                {
                    return null;
                }
                var instance = cadIdToInstancesMap[componentId];

                // For an assembly the answer is the part of the assembly's first instance, not the
                // assembly itself.
                if(instance.ReferencedAssembly != null)
                {
                    var rootAssembly = cadDocument.GetProduct().RootAssembly;
                 
                    var resultSet2 = instance.ReferencedAssembly.Instances;
                    if (resultSet2 == null)
                    {
                        return null;
                    }

                    // When bodies are merged, an assembly that does not have exactly one instance,
                    // or whose only instance has no part, falls back to the part of the instance
                    // stored under key 0. If there is no such entry, the result is null.
                    if (nxAdvImportPrefs.MergeBodies)
                    {
                        if (resultSet2.Count() != 1 || resultSet2.First().ReferencedPart == null)
                        {
                            if (cadIdToInstancesMap.TryGetValue(0, out var ci))
                            {
                                return ci.ReferencedPart;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }

                    associatedPart = resultSet2.First().ReferencedPart;
                }
                else if (instance.ReferencedPart != null)
                {
                    associatedPart = instance.ReferencedPart;
                }
            }
            else
            {
                // Single() requires exactly one new part here; LINQ throws when the set is empty
                // or holds more than one.
                associatedPart = resultSet.Single();
            }
            return associatedPart;
        }

        /// <summary>
        /// The result is built once and cached in sortedPartAssociationMap, so later calls return
        /// the same instance even if the underlying data changes. It is ordered by
        /// uintDescendingComparer over the component ids.
        /// </summary>
        private SortedDictionary<uint, List<NXAssociatedEntityInfo>> GetSortedPartIdToAssociationsMap(ICadDocument cadDocument)
        {
            if (sortedPartAssociationMap != null)
            {
                return sortedPartAssociationMap;
            }

            // When componentIdToAssociationInfos is set to null, the file to be imported doesn't have entities linked to parts
            if (componentIdToAssociationInfos == null)
            {
                // A null result is not cached, so each call repeats this check.
                return null;
            }

            Dictionary<uint, List<NXAssociatedEntityInfo>> fixedComponentIdToAssociationInfos = FixComponentIdToAssociationInfos(cadDocument);

            sortedPartAssociationMap = new SortedDictionary<uint, List<NXAssociatedEntityInfo>>(fixedComponentIdToAssociationInfos, new uintDescendingComparer());
            return sortedPartAssociationMap;
        }

        /// <summary>
        /// Two-step lookup: the cad id gives a group id, and that group's map gives the geometries
        /// for the same cad id. A miss at any step returns null, not an empty sequence, so callers
        /// must null-check.
        /// </summary>
        private IEnumerable<ICadSupplementalGeometry> GetAssociatedSupplementalGeometry(uint supplGeometryId)
        {
     
            if(cadIdToGroupIdMap.TryGetValue(supplGeometryId, out var groupId) && groupIdToCadIdToSupplGeomMap.TryGetValue(groupId, out var cadIdToSupplMap))
            {
                if(cadIdToSupplMap.TryGetValue(supplGeometryId, out var supplGeoms))
                {
                    return supplGeoms;
                }
            }
            return null;
    
        }

        /// <summary>
        /// Returns null rather than an empty sequence when the PMI cad id is unknown.
        /// </summary>
        private IEnumerable<ICadGdtAnnotation> GetAnnotations(uint pmiCadId)
        {
            if(!cadIdToPmiMap.TryGetValue(pmiCadId, out var pmis))
            {
                return null;
            }
            return pmis;
        }

        /// <summary>
        /// Creates the per-view list on first use. Entries are appended without a duplicate check,
        /// so registering the same entity twice stores it twice.
        /// </summary>
        void AddEntityToShowLocal(INamedView view, ICadEntity objectToBeDisplayed)
        {
            List<ICadEntity> idtsForView;
            if (!ViewToDisplayedEntities.TryGetValue(view, out idtsForView))
            {
                idtsForView = new List<ICadEntity>();
                ViewToDisplayedEntities.Add(view, idtsForView);
            }
            idtsForView.Add(objectToBeDisplayed);
        }

        /// <summary>
        /// A view that never had an entity registered reports false for everything. Contains is a
        /// linear scan over that view's list.
        /// </summary>
        bool IsEntityVisible(INamedView view, ICadEntity entity)
        {
            bool isVisible = false;
            if (ViewToDisplayedEntities.TryGetValue(view, out var idtsForView))
            {
                isVisible = idtsForView.Contains(entity);
            }
            return isVisible;
        }


        /// <summary>
        /// Copies every attribute name/value pair recorded for the NX component onto the DAG
        /// entity, in dictionary order. An unknown component id only writes a console message and
        /// adds nothing.
        /// </summary>
        private void MapComponentAttributeData(uint nxComponentId, ICadEntity dagEntity)
        {
            if (!componentAttributesMap.TryGetValue(nxComponentId, out Dictionary<string, string> attribToValueMap))
            {
                Console.WriteLine("Key not found " + nxComponentId);
                return;
            }
           
             foreach (KeyValuePair<string, string> pair in attribToValueMap)
             {
                dagEntity.AddImportedAttributeValue(pair.Key, pair.Value);
            }
        }

        //this crumb path will be used to apply view overrides that break the scheme.
        private CadDocBreadCrumbPath GetCorrectCrumbPath(ICadDocument cadDocument, IEnumerable<int> instanceIds)
        {
            // The path always starts with the root assembly id. After that, each instance id in
            // instanceIds adds the pair (instance id, referenced entity id), and the walk descends
            // into that instance's referenced assembly. Callers pass parentCrumbPath reversed, so
            // a stored path [7, 3] is walked as 3 then 7, giving root, inst3, entity3, inst7,
            // entity7.
            CadDocBreadCrumbPath correctPath = new CadDocBreadCrumbPath();
            ICadProduct product = cadDocument.GetProduct();
            correctPath.AddId(cadDocument.GetProduct().RootAssembly.Id);
            ICadAssembly currentAssembly = product.RootAssembly;
        

            // instance ids can be obtained by parsing crumb paths.Split('/')
            foreach (int instanceId in instanceIds)
            {
                // The signed id is cast to uint to match the map's key type.
                if(!cadIdToInstancesMap.TryGetValue((uint)instanceId, out var correctInstance))
                {
                    //for some cases cadid is not exported, but this is equivalent to the first instance of the root assembly
                    if (currentAssembly != null && currentAssembly.Instances.Count() == 1)
                    {
                        correctInstance = currentAssembly.Instances.First();
                    }
                    else
                    {
                        Debug.WriteLine("Instances Count for currentAssembly is not 1");
                        return null;
                    }
                }

                correctPath.AddId(correctInstance.Id);
                correctPath.AddId(correctInstance.ReferencedEntity.Id);

                currentAssembly = correctInstance.ReferencedAssembly;
            }

            // Ending on an assembly is only traced in debug builds; the path is still returned.
            Debug.WriteLineIf(currentAssembly != null, "ended at an assembly!");
            return correctPath;
        }

        private void HandleComponentOrBodyHideShowStates(NXViewHideShowInfo viewInfo, INamedView view, ICadDocument cadDocument, bool mergeBodies)
        {
            // A null path means the parent chain could not be resolved, and the view info is
            // skipped without logging.
            CadDocBreadCrumbPath reversedCrumbPath = GetCorrectCrumbPath(cadDocument, viewInfo.parentCrumbPath.Path.Reverse());
            if (reversedCrumbPath == null)
                return;

            using (logger.BeginScope($"HandleComponentOrBodyHideShowStates for view {view.Name} for objectId {viewInfo.visibleGroupId} of type: {viewInfo.visibleEntityType} and crumbPath {reversedCrumbPath}"))
            {
                // With merged bodies a component is shown as one whole occurrence at the parent
                // path. No child instance ids are appended, and processing stops here.
                if (mergeBodies && (viewInfo.visibleEntityType == NXEntityType.Component || viewInfo.visibleEntityType == NXEntityType.SimpleComponent))
                {
                    logger.Log(LogLevel.Information, "calling addEntityToShow " + reversedCrumbPath);
                    view.AddEntityToShow(new TemporaryOccurrencesFingerprint(reversedCrumbPath));

                    // The occurrence is also stored locally so IsEntityVisible can later find it
                    // for this view.
                    ICadComponentOccurrence tempOccForHideState = cadDocument.GetProduct().OccurrenceByBreadcrumb(reversedCrumbPath.Path);
                    AddEntityToShowLocal(view, tempOccForHideState);
                    return;
                }

                Collection<CadDocBreadCrumbPath> crumbPaths = new Collection<CadDocBreadCrumbPath>();

                // Beginning with NX1203 In the case of remote assemblies the specified entityIds are not the ids we need to
                // Get each of the instances with the name containing the correct id
                // We can find the instance by direct id match only in the case of bodies
                if (viewInfo.visibleEntityType == NXEntityType.Component || viewInfo.visibleEntityType == NXEntityType.SimpleComponent)
                {
                    // The last id on the path is the referenced entity of the deepest instance, or
                    // the root assembly when the parent path was empty. It must be an assembly to
                    // have child instances to search.
                    int last = reversedCrumbPath.Path[reversedCrumbPath.Path.Count - 1];
                    ICadAssembly childAssembly = cadDocument.GetProduct().EntityById(last) as ICadAssembly;
                    if(childAssembly == null)
                    {
                        return;
                    }
                    foreach (uint visibleEntityId in viewInfo.visibleEntityIds)
                    {
                        // Matching is by whole '_'-separated tokens, so id 42 matches a name token
                        // "42" but not "142" or "4".
                        var correctInstances = childAssembly.Instances.Where(i => i.PublishedName.Split('_').Contains(visibleEntityId.ToString()));
                        int instanceCount = correctInstances.Count();
                        // Only a unique match is used. Several matches are logged and skipped, and
                        // no match is skipped silently.
                        if (instanceCount == 1)
                        {
                            foreach (ICadInstance correctInstance in correctInstances)
                            {
                                CadDocBreadCrumbPath crumbPath = new CadDocBreadCrumbPath(reversedCrumbPath);
                                crumbPath.AddId(correctInstance.Id);
                                crumbPath.AddId(correctInstance.ReferencedEntity.Id);
                                crumbPaths.Add(crumbPath);
                            }
                            continue;
                        }
                        else if (instanceCount > 0)
                        {
                            logger.Log(LogLevel.Information, "Skipping multiple instances for the same entityId");
                            logger.Log(LogLevel.Information, "View " + view.PublishedName + " GroupId: " + viewInfo.visibleGroupId + " visibleEntityId: " + visibleEntityId + " instanceCount: " + instanceCount);
                            foreach (ICadInstance correctInstance in correctInstances)
                            {
                                logger.Log(LogLevel.Information, "    correctInstance.PublishedName: " + correctInstance.PublishedName);
                            }
                        }
                    }
                }
                else
                {
                    foreach (uint entityId in viewInfo.visibleEntityIds)
                    {
                        // Body entity ids that are not in cadIdToInstancesMap are dropped without
                        // logging.
                        if (cadIdToInstancesMap.TryGetValue(entityId, out var instance))
                        {
                            CadDocBreadCrumbPath crumbPath = new CadDocBreadCrumbPath(reversedCrumbPath);
                            crumbPath.AddId(instance.Id);
                            crumbPath.AddId(instance.ReferencedEntity.Id);

                            crumbPaths.Add(crumbPath);
                        }
                    }
                }
                logger.Log(LogLevel.Trace, "this generated " + crumbPaths.Count + " crumbpaths");
                if (crumbPaths.Count > 0)
                {
                    // Each resolved path is registered twice: as a fingerprint on the view, and as
                    // the resolved occurrence in the local visibility map.
                    foreach (CadDocBreadCrumbPath crumbPath in crumbPaths)
                    {
                        logger.Log(LogLevel.Trace, crumbPath.ToString());
                        view.AddEntityToShow(new TemporaryOccurrencesFingerprint(crumbPath));
                        ICadComponentOccurrence tempOccForHideState = cadDocument.GetProduct().OccurrenceByBreadcrumb(crumbPath.Path);
                        AddEntityToShowLocal(view, tempOccForHideState);
                    }
                }
            } 
        }

        private void HandleSupplementalGeometryHideShowStates(NXViewHideShowInfo viewInfo, INamedView view, ICadDocument cadDocument)
        {
            CadDocBreadCrumbPath reversedCrumbPath = GetCorrectCrumbPath(cadDocument, viewInfo.parentCrumbPath.Path.Reverse());
            if (reversedCrumbPath == null)
                return;

            // Path[0] is the first stored element, which is the last id walked in
            // GetCorrectCrumbPath. That is the innermost component, whose referenced entity owns
            // the geometry.
            int componentCadId = viewInfo.parentCrumbPath.Path[0];

            if(!cadIdToInstancesMap.TryGetValue((uint)componentCadId, out var instance))
            {
                return;
            }
            ICadDagComponent componentEntity = instance.ReferencedEntity;


            // Get the supplemental geometry
            var entityIds = viewInfo.visibleEntityIds;
            List<ICadSupplementalGeometry> tempSuppGeometries = new List<ICadSupplementalGeometry>();
            // Entity ids with no associated supplemental geometry are skipped; the geometries of
            // all remaining ids are collected into one list.
            foreach (var tempAssocSupplGeoms in entityIds.Select(entityId => GetAssociatedSupplementalGeometry(entityId)).Where(tempAssocSupplGeoms => tempAssocSupplGeoms != null))
            {
                tempSuppGeometries.AddRange(tempAssocSupplGeoms);
            }

                foreach (ICadSupplementalGeometry suppGeometry in tempSuppGeometries)
                {
                    // Only geometry owned by the innermost component's entity is shown. Its
                    // temporary fingerprint is bound to this specific occurrence through the
                    // rebuilt path, and the geometry is then stored locally for IsEntityVisible.
                    if (componentEntity != null && suppGeometry.OwnerComponentId == componentEntity.Id)
                    {
                        view.AddEntityToShow(  ((TemporarySupplementalGeometryFingerprint)suppGeometry.TemporaryFingerprint).WithSpecifiedOccurrence(reversedCrumbPath));

                    AddEntityToShowLocal(view, suppGeometry);
                }
                }
         
        }

        

        /// <summary>
        /// Follows the same steps as HandleSupplementalGeometryHideShowStates: resolve the path,
        /// take the innermost component from Path[0], gather geometry for every visible entity id,
        /// and show only geometry owned by that component's referenced entity at this occurrence.
        /// </summary>
        private void HandleRemoteGeometryHideShowStates(NXViewHideShowInfo viewInfo, INamedView view, ICadDocument cadDocument)
        {
            CadDocBreadCrumbPath reversedCrumbPath = GetCorrectCrumbPath(cadDocument, viewInfo.parentCrumbPath.Path.Reverse());
            if (reversedCrumbPath == null)
                return;
            int componentCadId = viewInfo.parentCrumbPath.Path[0];

            if(!cadIdToInstancesMap.TryGetValue((uint)componentCadId, out var instance))
            {
                return;
            }
            ICadDagComponent referencedComponent = instance.ReferencedEntity;

            // SuppGeomId does not match for the remote section's geometry 

            // Get the supplemental geometry
            var entityIds = viewInfo.visibleEntityIds;
            List<ICadSupplementalGeometry> tempSuppGeometries = new List<ICadSupplementalGeometry>();
            foreach (var tempAssocSupplGeoms in entityIds.Select(entityId => GetAssociatedSupplementalGeometry(entityId)).Where(tempAssocSupplGeoms => tempAssocSupplGeoms != null))
            {
                tempSuppGeometries.AddRange(tempAssocSupplGeoms);
            }

            foreach (ICadSupplementalGeometry suppGeometry in tempSuppGeometries)
            {
                if (referencedComponent != null && suppGeometry.OwnerComponentId == referencedComponent.Id)
                { 
                    // The fingerprint cast assumes every supplemental geometry carries a
                    // TemporarySupplementalGeometryFingerprint; any other type would throw
                    // InvalidCastException.
                    view.AddEntityToShow(((TemporarySupplementalGeometryFingerprint)suppGeometry.TemporaryFingerprint).WithSpecifiedOccurrence(reversedCrumbPath));
                    AddEntityToShowLocal(view, suppGeometry);
                }
            }
        }

        /// <summary>
        /// Local PMI are found by the info's visibleGroupId, not by its entity ids. Only
        /// annotations owned by the innermost component's referenced entity are shown, each bound
        /// to this occurrence.
        /// </summary>
        private void HandlePmiHideShowStates(NXViewHideShowInfo viewInfo, INamedView view, ICadDocument cadDocument)
        {
            CadDocBreadCrumbPath reversedCrumbPath = GetCorrectCrumbPath(cadDocument, viewInfo.parentCrumbPath.Path.Reverse());
            if (reversedCrumbPath == null)
                return;

            int componentCadId = viewInfo.parentCrumbPath.Path[0];

            if(!cadIdToInstancesMap.TryGetValue((uint)componentCadId, out var instance))
            {
                return;
            }
            ICadDagComponent componentEntity = instance.ReferencedEntity;

            // A group id with no PMI list ends processing for this view info.
            if(!cadIdToPmiMap.TryGetValue(viewInfo.visibleGroupId, out var pmis))
            {
                return;
            }

            foreach (var pmi in pmis)
            {

                if (pmi.OwnerComponentId == componentEntity.Id)
                {
                    view.AddEntityToShow(((TemporaryGdtFingerprint)pmi.TemporaryFingerprint).WithSpecifiedOccurrence(reversedCrumbPath));
                    
                    AddEntityToShowLocal(view, pmi);
                }
            }
        }

        /// <summary>
        /// Remote PMI are looked up by entity id instead of group id. Only the first id that has a
        /// PMI list is used, and any later ids are ignored.
        /// </summary>
        private void HandleRemotePmiHideShowStates(NXViewHideShowInfo viewInfo, INamedView view, ICadDocument cadDocument)
        {
            CadDocBreadCrumbPath reversedCrumbPath = GetCorrectCrumbPath(cadDocument, viewInfo.parentCrumbPath.Path.Reverse());
            if (reversedCrumbPath == null)
                return;

            int componentCadId = viewInfo.parentCrumbPath.Path[0];

            if(!cadIdToInstancesMap.TryGetValue((uint)componentCadId, out var instance))
            {
                return;
            }
            ICadDagComponent componentEntity = instance.ReferencedEntity;
            List<ICadGdtAnnotation> pmis = null;
            foreach(var entityId in viewInfo.visibleEntityIds)
            {
                // TryGetValue sets pmis to null on a miss, so after the loop pmis is non-null only
                // if some id matched.
                if (cadIdToPmiMap.TryGetValue(entityId, out pmis))
                {
                    break;
                }
            }           
            if(pmis == null)
            {
                return;
            }           

            foreach (var pmi in pmis)
            {
                if (pmi.OwnerComponentId == componentEntity.Id)
                {
                    view.AddEntityToShow(((TemporaryGdtFingerprint)pmi.TemporaryFingerprint).WithSpecifiedOccurrence(reversedCrumbPath));
                    AddEntityToShowLocal(view, pmi);
                }
            }
        }

        /// <summary>
        /// Walks every component that has view data and resolves the CAD component for it. For each
        /// named view, it clears the view's show list and then repopulates it from the hide/show
        /// infos stored under the view's global name. Components without an instance, without a
        /// resolved component, or without a view-name map are skipped.
        /// </summary>
        private void BindViewData(ICadDocument cadDocument, int highestPartId, bool mergeBodies)
        {
            using (this.logger.BeginScope("BindViewData"))
            {
                if(componentToViewsMap.Count == 0)
                {
                    return;
                }

                foreach (var pair in componentToViewsMap)
                {
                    uint nxComponentId = pair.Key;

                    if(!cadIdToInstancesMap.TryGetValue(pair.Key, out var instance))
                    {
                        continue;
                    }

                    // An instance that references an assembly binds to that assembly. Otherwise
                    // the part is resolved through GetAssociatedCadPart using the same component
                    // id.
                    ICadDagComponent component = (ICadDagComponent)instance.ReferencedAssembly ?? GetAssociatedCadPart(cadDocument, highestPartId, pair.Key);
                    if (component == null)
                    {
                        continue;
                    }

                    Dictionary<string, HashSet<NXViewHideShowInfo>> viewToViewInfos = pair.Value;

                    
                    if (!componentIdToViewNameToGlobalViewNameMap.TryGetValue(nxComponentId, out var viewNameToGlobalViewNameMapForComponent))
                    {
                        logger.Log(LogLevel.Warning, "Didn't find componentId " + nxComponentId + " containing views");
                        continue;
                    }

                    foreach (INamedView view in component.Views)
                    {
                        // The show list is cleared before the name lookups below. A view whose
                        // name or global name is not found therefore ends with an empty show list,
                        // while ViewToDisplayedEntities keeps any earlier entries.
                        view.ClearEntitiesToShow();

                        // Drops the first and last characters of the view name, so "<Top>" is
                        // looked up as "Top".
                        var actualViewName = view.Name.Substring(1, view.Name.Length - 2);
                        if(!viewNameToGlobalViewNameMapForComponent.TryGetValue(actualViewName, out var globalViewName))
                        {
                            logger.Log(LogLevel.Warning, "Didn't find viewName " + actualViewName + " in viewNameToGlobalViewNameMapForComponent");
                            continue;
                        }

                        // this entry represents views that have globalViewType 000
                        if (!viewToViewInfos.TryGetValue(globalViewName, out var viewHideShowInfos))
                        {
                            logger.Log(LogLevel.Warning, "Failed to find globalViewName: " + globalViewName + " in viewInfosMap");
                            continue;
                        }
                        // The hide/show states are also embedded in the entities
                        using (this.logger.BeginScope("Processing view " + actualViewName))
                        {
                            foreach (NXViewHideShowInfo viewInfo in viewHideShowInfos)
                            {
                                // Entity types not listed in this switch are ignored. Body shares
                                // the component handler, but there mergeBodies only affects
                                // Component and SimpleComponent.
                                switch (viewInfo.visibleEntityType)
                                {
                                    case NXEntityType.Component:
                                    case NXEntityType.SimpleComponent:
                                    case NXEntityType.Body:
                                        {
                                            HandleComponentOrBodyHideShowStates(viewInfo, view, cadDocument, mergeBodies);
                                        }
                                        break;
                                    case NXEntityType.Datum:
                                    case NXEntityType.Axis:
                                    case NXEntityType.Sketch:
                                    case NXEntityType.CSys:
                                    case NXEntityType.Point:
                                        {
                                            HandleSupplementalGeometryHideShowStates(viewInfo, view, cadDocument);
                                        }
                                        break;
                                    case NXEntityType.Dimension:
                                    case NXEntityType.Annotation:
                                        {
                                            HandlePmiHideShowStates(viewInfo, view, cadDocument);
                                        }
                                        break;
                                    case NXEntityType.RemotePMI:
                                        {
                                            HandleRemotePmiHideShowStates(viewInfo, view, cadDocument);
                                        }
                                        break;
                                    case NXEntityType.RemoteGeometry:
                                        {
                                            HandleRemoteGeometryHideShowStates(viewInfo, view, cadDocument);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
                return;
            }
        }


        /// <summary>
        /// Renames supplemental geometry from the custom-name map, setting both Name and
        /// PublishedName to the same value. A null map means nothing to rename.
        /// </summary>
        private void BindCustomNames()
        {
            if (cadIdToCustomNameMap == null)
            {
                return;
            }

            foreach (KeyValuePair<uint, NXCustomNameInfo> pair in cadIdToCustomNameMap)
            {
                uint nxComponentId = pair.Key;
                NXCustomNameInfo customNameInfo = pair.Value;

                // Only Datum, Sketch, Axis and CSys entries are renamed; Point, although handled
                // as supplemental geometry elsewhere, is not in this list. Ids with no associated
                // geometry are skipped.
                if(customNameInfo.nxEntityType == NXEntityType.Datum || 
                    customNameInfo.nxEntityType == NXEntityType.Sketch ||
                    customNameInfo.nxEntityType == NXEntityType.Axis ||
                    customNameInfo.nxEntityType == NXEntityType.CSys)
                {                  
                    var attachedGeoms = GetAssociatedSupplementalGeometry(nxComponentId);
                    if (attachedGeoms != null)
                    {
                        foreach(var geom in attachedGeoms)
                        {
                            geom.Name = geom.PublishedName = customNameInfo.nxCustomName;
                        }
                    }
                }
            }
        }
    }
}
