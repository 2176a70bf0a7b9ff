/*
 * Imports an NX file and finishes the resulting document, then ties its PMI to geometry, cut views
 * and meshes. CheckPreRequisites gates the import on licenses, the NX install directory and the
 * translator executable. TranslateNXFile resets the per-file maps, starts the remote translation
 * service and then the NXOpen application, and expects a JT file at jtFilePath afterwards.
 * BuildPmiAssociations reads the instance maps that the translation fills (association infos,
 * entity occurrences, cadIdToPmiMap, saved JT associations). It resolves NX face and edge ids to
 * kernel pids and links annotations to faces, edges, bodies, supplemental geometry and other GDTs.
 * AddCutViews/AddCutBodies and ApplyMeshTessellation then add section views, cut bodies and
 * meshes.
 */
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Selmevex.Core.Component.Cad.Implementation.Toolkits;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Utility.Math;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.ServiceModel;
using Attribute = System.Attribute;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService
    {
        private void BuildPmiAssociations(ICadDocument cadDocument, int highestPartId, bool mergeBodies)
        {
            using (logger.BeginScope(MethodBase.GetCurrentMethod()!.Name!))
            {
                // The method stops early only when there are no association infos and also no
                // composite map entries; if association infos exist it carries on even when the
                // composite map is empty.
                if (componentIdToAssociationInfos == null)
                {
                    if (componentIdToAnnotationNameToCompositeMap == null ||
                        componentIdToAnnotationNameToCompositeMap.Count == 0)
                    {
                        return;
                    }
                }

                // The kernel starts as null and is passed by ref through the validation and pid
                // lookup helpers, so any helper can assign one that later helpers reuse; whatever
                // ends up here is shut down once, near the end.
                var kernel = (ICadKernel)null;

                // Part-to-kernel-part cache shared by the validation call and both pid lookup
                // calls, so they all work against the same kernel part per document part.
                var partToKernelPartMap = new Dictionary<ICadPart, IKernelPart>();

                // always validate our association using the kernel to make sure that the identity of the face that
                // NX associated is the same as the one we get from the kernel, since occasionally we get different pids
                // from nx pmi, than we do from the kernel
                ValidateOrDeleteExistingPMIAssociations(cadDocument, partToKernelPartMap, ref kernel, mergeBodies);

                RemoveExistingGdtAssociationsForGdtAssociationsBroughtViaNXOpen(cadDocument);

                // Collects the first annotation of each PMI that has at least one NX association
                // record; the JT restore loop below uses it to choose between restoring every
                // saved association and merging only missing datum entries.
                var associatedGdts = new HashSet<ICadGdtAnnotation>();

                var product = cadDocument.GetProduct();

                // The five failure counters are passed by ref into the handlers and are only
                // reported as warnings after all parts are processed.
                var faceAssociationFailures = 0;

                var edgeAssociationFailures = 0;

                var bodyAssociationFailures = 0;

                var geomAssociationFailures = 0;

                var gdtAssociationFailures = 0;

                // Called before GetSortedPartIdToAssociationsMap, so the sorted map is built after
                // composite PMI geometry has been handled.
                HandleCompositePMIGeometryAsAssociations(cadDocument);

                var sortedAssociations = GetSortedPartIdToAssociationsMap(cadDocument);

                if (sortedAssociations == null)
                {
                    return;
                }

                logger.Log(LogLevel.Debug, $"sortedAssociations has {sortedAssociations.Count} entries");

                // Each entry is handled in two passes: the first gathers the distinct face and
                // edge ids and the parts they occur in, a kernel lookup maps those ids to pids,
                // and the second pass forms the associations.
                foreach (var kvPair in sortedAssociations)
                {
                    var associationsForPart = kvPair.Value;

                    // Sets remove duplicates, so two PMIs attached to face 17 produce a single
                    // kernel lookup for id 17.
                    var edgeIds = new HashSet<uint>();

                    var faceIds = new HashSet<uint>();

                    var parts = new HashSet<ICadPart>();

                    foreach (var entityInfo in associationsForPart)
                    {
                        // Entries without known part occurrences are left out of the id collection
                        // here, but the second pass still visits them.
                        if (!entityInfoToPartOccurrences.TryGetValue(entityInfo, out var partOccurrences))
                        {
                            continue;
                        }

                        // Only faces and edges need kernel pid lookup; every other entity type is
                        // ignored in this pass.
                        switch (entityInfo.associatedEntityType)
                        {

                            case NXEntityType.NXEntityFace:
                                faceIds.Add(entityInfo.associatedEntityId);
                                CollectAssociatedParts(partOccurrences, ref parts);
                                break;
                            case NXEntityType.NXEntityEdge:
                                edgeIds.Add(entityInfo.associatedEntityId);
                                CollectAssociatedParts(partOccurrences, ref parts);
                                break;
                        }
                    }

                    logger.Log(LogLevel.Debug, $"expecting {edgeIds.Count} edge Ids and {faceIds.Count} faceIds");

                    // Both lookups may return null, which the counts below treat as zero found.
                    var idToFacePidsMap = GetIdToKernelFacePidsMap(parts, faceIds, ref kernel, partToKernelPartMap);

                    var idToEdgePidsMap = GetIdToKernelEdgePidsMap(parts, edgeIds, ref kernel, partToKernelPartMap);

                    var facesFound = idToFacePidsMap?.Count ?? 0;

                    // Example: 5 distinct face ids with 3 entries in the map gives 2 lost faces.
                    // This is only logged; the failure counters are updated inside the handlers.
                    var facesLost = faceIds.Count - facesFound;

                    if (facesLost != 0)
                    {
                        logger.Log(LogLevel.Debug, $"Lost association to {facesLost} Faces");
                    }

                    var edgesFound = idToEdgePidsMap?.Count ?? 0;

                    var edgesLost = edgeIds.Count - edgesFound;

                    if (edgesLost != 0)
                    {
                        logger.Log(LogLevel.Debug, $"Lost association to {edgesLost} Edges");
                    }


                    foreach (var entityInfo in associationsForPart)
                    {
                        // The TryGetValue result is not checked, so partOccurrences is null for
                        // entries skipped in the first pass and is passed that way to the
                        // handlers.
                        entityInfoToPartOccurrences.TryGetValue(entityInfo, out var partOccurrences);
                        var parentCrumbPath = entityInfo.parentCrumbPath;
                        var path = parentCrumbPath.Path;
                        // The first crumb in the path is the top-level assembly id; the
                        // supplemental geometry and GDT-to-GDT handlers take it instead of the
                        // full path.
                        var topLevelAssemblyId = path[0];

                        var pmiId = entityInfo.pmiId;

                        // A PMI with no translated annotation is skipped and is not added to
                        // associatedGdts, so its saved JT associations are handled by the restore
                        // branch below.
                        if (!cadIdToPmiMap.TryGetValue(pmiId, out var annotations))
                        {
                            logger.Log(LogLevel.Warning, $"Unable to find PMI {pmiId} in cadIdToPMIMap -- must not have been translated");
                            continue;
                        }

                        // Face and edge handlers receive only this first annotation, while body,
                        // component and supplemental geometry handlers receive the whole
                        // annotation collection.
                        var firstAnnotation = annotations.First();

                        if (!associatedGdts.Contains(firstAnnotation))
                        {
                            associatedGdts.Add(firstAnnotation);
                        }

                        // form association of GDT with face, edge, body (Body Seems weird, nx probably wont do that), otherComponent
                        switch (entityInfo.associatedEntityType)
                        {
                            case NXEntityType.NXEntityFace:
                                var cadId = entityInfo.associatedEntityId;
                                logger.Log(LogLevel.Debug, $"considering association between face {cadId} and PMI {pmiId} ({firstAnnotation.PublishedName})");
                                HandleFaceAssociation(pmiId, cadId,
                                    faceIds, firstAnnotation, partOccurrences, ref faceAssociationFailures,
                                    idToFacePidsMap!);
                                break;
                            case NXEntityType.NXEntityEdge:
                                var edgeId = entityInfo.associatedEntityId;
                                logger.Log(LogLevel.Debug, $"considering association between edge {edgeId} and PMI {pmiId} ({firstAnnotation.PublishedName})");
                                HandleEdgeAssociation(pmiId, edgeId,
                                    edgeIds, firstAnnotation, partOccurrences, ref edgeAssociationFailures, idToEdgePidsMap!);
                                break;
                            // Bodies and components share one handler, which gets the full crumb
                            // path and the mergeBodies flag.
                            case NXEntityType.NXEntityBody:
                            case NXEntityType.NXEntityComponent:
                                HandleBodyOrComponentAssociation(cadDocument, path, entityInfo,
                                    ref bodyAssociationFailures, annotations, mergeBodies);
                                break;

                            // Non-topological references (curves, points, coordinate systems,
                            // datum axes and planes) go through the supplemental geometry handler,
                            // keyed by the top-level assembly.
                            case NXEntityType.NXEntityCurve:
                            case NXEntityType.NXEntityPoint:
                            case NXEntityType.NXEntityFixedCsys:
                            case NXEntityType.NXEntityDatumAxis:
                            case NXEntityType.NXEntityDatumPlane:
                                HandleSupplementalGeometryAssociation(topLevelAssemblyId,
                                    ref geomAssociationFailures, annotations, entityInfo);
                                break;
                            case NXEntityType.NXEntityGdt:
                                HandleGdtToGdtAssociation(topLevelAssemblyId, ref gdtAssociationFailures,
                                    entityInfo);
                                break;

                        }
                    }
                }

                // Restores saved JT associations. A GDT that had no NX association gets back every
                // saved entry whose type shares a flag with the geometry, GDT or connecting-entity
                // mask. A GDT that was associated changes only if it is RDF and now has fewer
                // associations than were saved. In that case only DatumEntity entries not already
                // present are added. Example: an RDF with 1 current and 3 saved, 2 of them new
                // datums, ends with 3.
                foreach (var pair in gdtAnnotationToSavedJtAssociations)
                {
                    var gdt = pair.Key;
                    // Snapshot taken before any additions, so the Contains check below compares
                    // against the associations that existed before this loop.
                    var existingAssociations = gdt.GdtAssociations.ToArray();
                    var jtAssociations = pair.Value.ToArray();
                    if (!associatedGdts.Contains(gdt))
                    {

                        foreach (var entityId in pair.Value)
                        {
                            var validGdtEntities = EntityType.GeometryEntitiesMask | EntityType.EntityGdt | EntityType.ConnectingEntity;
                            // A nonzero bitwise AND means the entity type shares at least one flag
                            // with the allowed mask.
                            if ((entityId.EntityType & validGdtEntities) != 0)
                            {
                                gdt.AddGdtAssociation(entityId);
                            }
                        }
                    }
                    else
                    {
                        if (gdt.GdtAssociationCount < jtAssociations.Length && gdt.GdtType == GdtType.RDF)
                        {
                            foreach (var association in jtAssociations)
                            {
                                if (association.EntityType == EntityType.DatumEntity &&
                                    !existingAssociations.Contains(association))
                                {
                                    gdt.AddGdtAssociation(association);
                                }
                            }
                        }
                    }
                }
                // Cleared so the saved associations are not applied again on a later call.
                gdtAnnotationToSavedJtAssociations.Clear();

                // Null when no helper needed a kernel; otherwise shut down once after all pid
                // lookups are done.
                kernel?.KernelShutdown(true);

                // Each category is logged separately as it is built; message ends up holding only
                // the last non-empty category.
                var message = "";

                if (faceAssociationFailures > 0)
                {
                    message = faceAssociationFailures + " associated faces could not be found.";
                    logger.Log(LogLevel.Warning, message);
                }

                if (edgeAssociationFailures > 0)
                {
                    message = edgeAssociationFailures + " associated edges could not be found.";
                    logger.Log(LogLevel.Warning, message);
                }

                if (bodyAssociationFailures > 0)
                {
                    message = bodyAssociationFailures + " associated body or occurrences could not be found.";
                    logger.Log(LogLevel.Warning, message);
                }

                if (geomAssociationFailures > 0)
                {
                    message = geomAssociationFailures + " associated geometry references could not be found.";
                    logger.Log(LogLevel.Warning, message);
                }

                if (gdtAssociationFailures > 0)
                {
                    message = gdtAssociationFailures + " associated GDT occurrences could not be found.";
                    logger.Log(LogLevel.Warning, message);
                }

                logger.Log(LogLevel.Debug, "after processing annotations, reviewing associationCounts");

                // The final tally is debug logging only and does not change any association.
                var annotations2 = product.GdtAnnotations;
                var totalAssociationCount = 0;
                foreach (var gdt in annotations2)
                {
                    var count = gdt.GdtAssociations.Count();
                    logger.Log(LogLevel.Debug, $"annotation: {gdt.PublishedName} has {count} associations.");
                    totalAssociationCount += count;
                }

                logger.Log(LogLevel.Debug, $"totalAssociationCount: {totalAssociationCount}");
            }
        }

        /// <summary>
        /// Returns a failed result holding the message of the first check that fails, in this
        /// order: format read license, NX read license, NX base directory, translator executable
        /// blocked. Success is set only after all four checks pass.
        /// </summary>
        private IOutputArgs CheckPreRequisites()
        {
            var outputArgs = new CoreOutputArgs { Success = false };
            if (!ReadLicensed)
            {
                outputArgs.ErrorMessage = $"Required license to read {GetPopularName()} files could not be obtained";
                return outputArgs;
            }

            if (!FormatHelpers.IsNXReadLicensed())
            {
                outputArgs.ErrorMessage =
                    $"Could not locate the NXOpen application to translate NX files. Please contact Selmevex sales to license this component.";
                return outputArgs;
            }

            // The base directory is accepted if it contains either a UGII or an NXBIN subfolder. A
            // null or empty value fails without touching the file system, because the Exists calls
            // are short-circuited.
            var nullNxBaseDirectory = string.IsNullOrEmpty(nxBaseDirectory);
            var dirInBaseDirExists = !nullNxBaseDirectory && Directory.Exists(Path.Combine(nxBaseDirectory, "UGII"));
            var dirInBinDirExists = !nullNxBaseDirectory && Directory.Exists(Path.Combine(nxBaseDirectory, "NXBIN"));
            if (nullNxBaseDirectory || (!dirInBaseDirExists && !dirInBinDirExists))
            {
                outputArgs.ErrorMessage = $"Invalid NX base directory.";
                return outputArgs;
            }

            // The executable name is appended by plain concatenation, so nxTranslatorExeLocation
            // must already end with a path separator.
            if (CoreFileUtility.IsFileBlocked(FormatHelpers.nxTranslatorExeLocation + "CoreNXOpenTranslator.exe"))
            {
                outputArgs.ErrorMessage =
                    "\r\n" +
                    "NX Advanced MBD Adapter file is blocked.\r\n" +
                    "Please consult with an administrator for help with unblocking the file from its Properties menu. More information may be available in the relevant Installation Guide.";
                return outputArgs;
            }

            outputArgs.Success = true;
            return outputArgs;
        }

        /// <summary>
        /// Collections that support Clear are emptied and reused, while the other maps are set to
        /// null. BuildPmiAssociations and AddCutViews test some of these for null
        /// (componentIdToAssociationInfos, the composite map, viewIdToCutViewsMap), so after a
        /// reset they are treated as empty until refilled.
        /// </summary>
        private void ClearAllLocallyAllocatedDataBeforeTranslatingNewNXFile()
        {
            componentToViewsMap.Clear();
            cadIdToInstancesMap.Clear();
            cadIdToPmiMap.Clear();
            groupIdToCadIdToSupplGeomMap.Clear();
            cadIdToGroupIdMap.Clear();
            PartToKnownEdgePids.Clear();
            PartToKnownFacePids.Clear();
            gdtAnnotationToSavedJtAssociations.Clear();
            ViewToDisplayedEntities.Clear();

            entityIdToOriginalName = null;
            nonGeometricCadIds = null;
            componentIdToAssociationInfos = null;
            sortedPartAssociationMap = null;
            pmiAttributesMap = null;
            componentAttributesMap = null;
            componentToPartListsMap = null;
            cadIdToCustomNameMap = null;
            componentIdToWireFrameGeometryMap = null;
            viewIdToCutViewsMap = null;
            viewIdToXYClipsMap = null;
            componentIdToMissingPmiIdsMap = null;
            componentIdToAnnotationNameToCompositeMap = null;
            componentIdToViewNameToGlobalViewNameMap = null;
            entityInfoToPartOccurrences = null;

            // knownCadParts is replaced with a new empty set rather than cleared.
            knownCadParts = new HashSet<ICadPart>();
        }

        /// <summary>
        /// Order matters: the state is reset first, then the service is started before the
        /// application. A failure to start either one returns immediately. A missing JT file marks
        /// failure but does not return, so an assembly load error can still be appended.
        /// </summary>
        private IOutputArgs TranslateNXFile(string fileName, string jtSubFolderPath, string jtFilePath)
        {
            ClearAllLocallyAllocatedDataBeforeTranslatingNewNXFile();
            var outputArgs = new CoreOutputArgs { Success = true };
            //Start the wcf service that will sit alongside the nx open application, waiting for it to send back data
            var startSuccessfully = StartRemoteTranslationService();

            if (!startSuccessfully)
            {
                outputArgs.ErrorMessage = "Could not start remote translation service.";
                outputArgs.Success = false;
                return outputArgs;
            }

            //Start the nx open application
            var startOutputArgs = StartNXOpenApplication(fileName, jtSubFolderPath);

            if (!startOutputArgs.Success)
            {
                outputArgs.ErrorMessage = "An exception occurred while starting NXOpen translator.";
                outputArgs.Success = false;
                return outputArgs;
            }

            if (!File.Exists(jtFilePath))
            {
                logger.Log(LogLevel.Error, "No jt file produced after NXOpenApplication has completed");
                outputArgs.ErrorMessage = "An error occurred when importing the NX file.";
                outputArgs.Success = false;
            }

            // The assembly load message is appended whether or not the import failed, so a
            // successful result can still carry an error message. Example: with a missing JT file,
            // the text is the import error, a blank line, then the load message.
            if (!string.IsNullOrEmpty(assemblyLoadErrorMessage))
            {
                outputArgs.ErrorMessage = string.IsNullOrEmpty(outputArgs.ErrorMessage)
                                              ? assemblyLoadErrorMessage
                                              : string.Format("{0}\n\n{1}", outputArgs.ErrorMessage,
                                                              assemblyLoadErrorMessage);
            }

            return outputArgs;
        }

        /// <summary>
        /// If Close throws, Abort is called instead so the host is still torn down; with no host
        /// nothing happens.
        /// </summary>
        private void CleanUpTranslationService()
        {
            try
            {
                host?.Close();
            }
            catch (Exception)
            {
                host?.Abort();
            }
        }

        /// <summary>
        /// For each recorded cut view, a named view is created on the assembly referenced by the
        /// given instance. Its camera comes from the stored orientation, its PMIs are shown for
        /// this occurrence, and its cut bodies are loaded from a Parasolid file named after the
        /// view's CAD id.
        /// </summary>
        private void AddCutViews(ICadInstance instance, ICadDocument cadDocument, int importActionId, string psFilePath)
        {
            if (viewIdToCutViewsMap == null)
            {
                return;
            }

            var topLevelAssy = cadDocument.GetProduct().RootAssembly;
            var occInstance = instance;
            var occAssy = occInstance.ReferencedAssembly;
            // The crumb path root, instance, referenced assembly identifies this particular
            // occurrence, so the fingerprints below resolve to annotations under this instance.
            var cutViewLocationPath = new CadDocBreadCrumbPath();
            cutViewLocationPath.AddId(topLevelAssy.Id);
            cutViewLocationPath.AddId(occInstance.Id);
            cutViewLocationPath.AddId(occAssy.Id);
            foreach (var pair in viewIdToCutViewsMap)
            {
                var cadId = pair.Key;
                var viewData = pair.Value;
                var cameraOrientation = viewData.orientation;
                // The view name is wrapped in single quotes.
                var cutView = cadDocument.GetProduct().CreateNamedView("'" + viewData.viewName + "'", RenderMode.Default, importActionId, occAssy);
                var zRotation = cameraOrientation.GetZRotation();
                var yRotation = cameraOrientation.GetYRotation();
                // The orientation's Y axis becomes the up vector and its negated Z axis the view
                // direction.
                var sysUpVec = yRotation;
                cutView.UpVector = new Vector3d(sysUpVec.X, sysUpVec.Y, sysUpVec.Z);
                cutView.ViewDirection = new Vector3d(-zRotation.X, -zRotation.Y, -zRotation.Z);
                cutView.Projection = EViewProjectionMode.Orthographic;
                var originalLocation = viewData.origin;
                
                var transform = new Matrix4x4();
                // The rotation is built from the orientation's X and Y axes. The stored origin is
                // transformed by it and then negated to give the point the camera targets.
                transform.SetRotations(cameraOrientation.GetXRotation(), sysUpVec);
                var transformedLocation = transform.TransformPosition(originalLocation).ScaleInPlace(-1.0);
                cutView.TargetDistance = 10.0f;
                // The camera position is the target point plus ViewDirection scaled by minus the
                // fixed 10.0 target distance.
                cutView.Position = transformedLocation.ScaleAndAdd(cutView.ViewDirection, -cutView.TargetDistance);
                
                cutView.WindowSize = (float)viewData.windowSize;
                occAssy.AddView(cutView);

                foreach (var pmiCadId in viewData.pmiIds)
                {
                    if (cadIdToPmiMap.TryGetValue(pmiCadId, out var annotations))
                    {
                        foreach (var anno in annotations)
                        {
                            // Each annotation is registered twice: once through its fingerprint
                            // bound to this occurrence path and once through AddEntityToShowLocal.
                            cutView.AddEntityToShow(
                                ((TemporaryGdtFingerprint)anno.TemporaryFingerprint).WithSpecifiedOccurrence(
                                    cutViewLocationPath));
                            
                            AddEntityToShowLocal(cutView, anno);
                        }
                    }
                }

                // psFilePath here is a directory; AddCutBodies receives the full file path under a
                // parameter of the same name.
                var parasolidFilePath = Path.Combine(psFilePath, cadId + ".x_t");
                AddCutBodies(cadDocument, parasolidFilePath, occAssy, viewData.viewName);
            }
        }

        /// <summary>
        /// Every part read from the Parasolid file becomes a new instance under the given assembly.
        /// Both part and instance are named viewName_key, and the key is stored as a CADID
        /// attribute. Example: view SECTION A with key 12 gives SECTION A_12.
        /// </summary>
        private void AddCutBodies(ICadDocument cadDocument, string psFilePath, ICadAssembly topLevelAssy, string viewName)
        {
            var parts = ReadParasolidFileAndGenerateBrepData(cadDocument, psFilePath);

            foreach (var kvPair in parts)
            {
                var part = kvPair.Value;
                var key = kvPair.Key;
                part.PublishedName = viewName + "_" + key;

                var instance1 = cadDocument.GetProduct().CreateCadInstance();
                instance1.ReferencedEntity = part;
                instance1.PublishedName = part.PublishedName;
                instance1.AddImportedAttributeValue("CADID", (uint)key);

                topLevelAssy.AddInstance(instance1);
            }
        }

        /// <summary>
        /// Returns an empty collection when there is no root assembly; otherwise the ids of the
        /// root's direct instances, in the order Instances yields them.
        /// </summary>
        private static IEnumerable<int> GetRootAssemblyInstanceIds(ICadDocument cadDocument)
        {
            var instanceIds = new Collection<int>();
            if (cadDocument.GetProduct().RootAssembly == null)
            {
                return instanceIds;
            }

            foreach (var instance in cadDocument.GetProduct().RootAssembly.Instances)
            {
                instanceIds.Add(instance.Id);
            }

            return instanceIds;
        }

        /// <summary>
        /// Does nothing for a part without a B-rep, and returns success without work when a mesh
        /// with the same process key already exists. The key combines the part's own key with the
        /// mesh settings evaluated at the part's bounding box size. If the kernel part cannot be
        /// created, the result stays successful but no mesh is made. The kernel is shut down in
        /// either case.
        /// </summary>
        private IOutputArgs TessellateBrep(ICadPart part, MeshControls meshSettings, ICadDocument cadDocument)
        {
            var outputArgs = new CoreOutputArgs
            {
                Success = true
            };

            if (part.GetBrep() != null)
            {
                var processKey = part.GetProcessKey(0) + meshSettings.MakeProcessKey(part.BBox.Size());
                var oldData = part.FindMesh(0);//should be nothing

                if (!part.HasExistingMeshWithSameProcessKey(0, processKey))
                {
                    var workingKernel = Toolkits.Kernel.GetSingletonCadKernelCreateIfNeeded();
                    part.SetMeshControls(meshSettings);
                    var kernelPart = part.NewSourceBrep(0, workingKernel);
                    if (kernelPart != null)
                    {
                        var mesh = new PartMesh();
                        uint numFacesWithNormals = 0;
                        bool constructedIgnoreNormals = false;
                        IOutputArgs workingOutput;

                        if (meshSettings.IncorporateClippingPlanes)
                        {
                            // For each view with clipping planes exactly one plane is kept: the
                            // one whose reversed normal best matches the view direction. Example:
                            // view direction (0,0,-1) with normals (0,0,1) and (1,0,0) gives
                            // reversed dots 1 and 0, so the first plane is chosen. The set keeps
                            // equal planes once.
                            var clippingPlanes = new HashSet<Plane3d>();
                            foreach (var view in cadDocument.GetProduct().Views)
                            {
                                if (view.ClippingPlaneCount > 0)
                                {
                                    var allClippingPlanes = view.ClippingPlanes.ToList();
                                    var chosenPlane = allClippingPlanes[0];
                                    if (view.ClippingPlaneCount > 1)
                                    {
                                        var viewDir = view.ViewDirection;
                                        viewDir.NormalizeInPlace();
                                        var someVec = chosenPlane.NormalVector;
                                        someVec.NormalizeInPlace();
                                        someVec = someVec.Scale(-1);
                                        var maxDot = viewDir.Dot(someVec);
                                        for (var i = 1; i < allClippingPlanes.Count; i++)
                                        {
                                            someVec = allClippingPlanes[i].NormalVector;
                                            someVec.NormalizeInPlace();
                                            someVec = someVec.Scale(-1);
                                            var newDot = viewDir.Dot(someVec);
                                            if (newDot > maxDot)
                                            {
                                                chosenPlane = allClippingPlanes[i];
                                                maxDot = newDot;
                                            }
                                        }
                                    }
                                    clippingPlanes.Add(chosenPlane);
                                }
                            }

                            // The clipping call takes the mesh by ref as IPartMesh, so it goes
                            // through an interface-typed local and is cast back afterwards.
                            IPartMesh trimmedMesh = mesh;
                            workingOutput = kernelPart.TessellateAfterIntersectingWithClippingPlanes(meshSettings,
                                  clippingPlanes.ToList(),
                                  ref trimmedMesh, out numFacesWithNormals, out constructedIgnoreNormals);
                            mesh = (PartMesh)trimmedMesh;
                        }
                        else
                        {
                            workingOutput = kernelPart.Tessellate(meshSettings, ref mesh, out numFacesWithNormals, out constructedIgnoreNormals);
                        }

                        // The old mesh is released and replaced only on success. On failure the
                        // part's existing mesh is left alone and the kernel error is passed back.
                        // The kernel part is deleted either way.
                        if (workingOutput.Success)
                        {
                            //should be nothing
                            oldData?.DecrementRefCount(part);
                            part.DecrementMeshRefCount(0);
                            part.SetMesh(processKey, mesh, meshSettings, numFacesWithNormals, constructedIgnoreNormals, 0);
                            part.BBox.Set(mesh.GetBBox());
                        }

                        kernelPart.Delete();
                        outputArgs.Success = workingOutput.Success;
                        outputArgs.ErrorMessage = workingOutput.ErrorMessage;
                    }

                    workingKernel.KernelShutdown();
                }

                // The timestamp and tessellation notification run for every part that has a B-rep,
                // including when an existing mesh was reused.
                part.UpdateTimestamp();
                part.NotifyObservers(null, CadDocUpdateType.kUpdateTessellation);
            }

            return outputArgs;
        }

        private void ApplyMeshTessellation(ref ICadDocument cadDocument, NXAdvancedFileFormatImportPreferences importPreferences)
        {

            // Converts the facet angle from degrees to radians; for example, 15 degrees becomes
            // about 0.2618.
            var angleRad = importPreferences.MeshFacetAngle * Math.PI / 180.0;
            var height = importPreferences.MeshChordHeight;
            bool incorporateClippingPlanes = importPreferences.IncorporateClippingPlanes;
            bool joinVertexData = importPreferences.JoinVertexData;

            var tessTool = new CadTessellateTool();
            tessTool.Init(cadDocument);

            foreach (var part in cadDocument.GetProduct().Parts)
            {

                if (!part.HasGeometry)
                {
                    continue;
                }

                // Parts with a B-rep or with no faces go on to tessellation; faceted parts that
                // have faces but no B-rep keep their data. A part with no faces and no B-rep
                // reaches TessellateBrep, gets a successful result with no work done, and so still
                // runs the two calls below.
                if (part.GetFaces().Count() == 0 || part.GetBrep() != null)//this check is for whether there's brep data or faceted data
                {
                    var meshSettings = new MeshControls(angleRad, height,
                                        0.0,
                                        TessellationType.Default,
                                        0.0, 0.0, false,
                                        0.0, 0.0,
                                        0.0,
                                        EMeshGeneration.kClippedAndStitchedFacets,
                                        true,
                                        incorporateClippingPlanes,
                                        joinVertexData);

                    var result = TessellateBrep(part, meshSettings, cadDocument);
                    if (result.Success)
                    {
                        // The B-rep reference is released only after a successful tessellation, so
                        // a failed one leaves the B-rep in place.
                        part.DecrementBrepRefCount(0);
                        part.BuildVizSignaturesLeaveFacePids();
                    }
                }
            }
        }
    }
}
