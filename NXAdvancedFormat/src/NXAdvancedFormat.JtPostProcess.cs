/*
 * Imports an NX-generated JT file into a CAD document and then reconciles the parts, assemblies,
 * instances, annotations and views it added with data held in the class's map fields.
 * OnReadDocument sets up a logger and, unless the AKPERF environment variable is set, serializes
 * reads across processes through a named mutex before calling ReadNXDocument.
 * ReadJTFileAndPostProcess records the highest existing ids, reads the JT file, then runs binding,
 * view-ordering, tessellation, cross-section and edge-pruning steps, most of them limited to
 * objects whose ids exceed those recorded values. Several steps depend on order: BindViewData must
 * run before FixCutViews, and the occurrence tree is rebuilt before PMI associations are built.
 * The logger field is shared by every instance method here, and Debug-level file output is enabled
 * only when a signal file exists.
 */
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Utility.Math;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;


namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService
    {
        /// <summary>
        /// Drops, from each part with geometry created by this import action, the edge curves whose
        /// pid is not in that part's known set. A part missing from the dictionary gets an empty
        /// set, so all of its edges are removed. Work is done on a copy of the mesh, which is
        /// written back through ReplacePartMesh only when at least one edge was removed.
        /// </summary>
        private static void MaybeRemoveUnknownEdgeCurves(ref ICadDocument cadDocument, NXAdvancedFileFormatImportPreferences importPreferences, int importActionId, IReadOnlyDictionary<int, HashSet<uint>> partIdToKnownEdgeCurvePids)
        {
            foreach (ICadPart part in cadDocument.GetProduct().Parts)
            {
                if (part.HasGeometry && part.ActionId == importActionId)
                {
                    var mesh = part.GetMesh().Copy();
                    var edgeCurves = mesh.EdgeList?.ToList();
                    if (!partIdToKnownEdgeCurvePids.TryGetValue(part.Id, out var knownEdgeCurvePids))
                    {
                        knownEdgeCurvePids = new HashSet<uint>();
                    }
                    if (edgeCurves != null && edgeCurves.Any())
                    {
                        bool removed = false;
                        // Walking backwards keeps RemoveAt from shifting indices not yet visited;
                        // e.g. with edges [a, b, c] and only b unknown, removing index 1 leaves
                        // index 0 still pointing at a.
                        for (int i = edgeCurves.Count() - 1; i >= 0; i--)
                        {
                            var edgePid = (uint)edgeCurves[i].EdgePid;
                            if (!knownEdgeCurvePids.Contains(edgePid))
                            {
                                edgeCurves.RemoveAt(i);
                                removed = true;
                            }
                        }

                        if (removed)
                        {
                            // The mesh's edges are rebuilt from the filtered list, then face and
                            // edge indices are compacted, joining vertex data when the
                            // JoinVertexData preference asks for it.
                            mesh.ClearEdges();
                            foreach (IEdgeCurve edgeCurve in edgeCurves)
                            {
                                mesh.AddEdge(edgeCurve);
                            }
                            mesh.CompressAndMergeFaceAndEdgeIndices(importPreferences.JoinVertexData);

                            part.ReplacePartMesh(mesh);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the result of ReadNXGeneratedJTFile. If that read fails it logs the error and
        /// returns at once, skipping all post-processing; otherwise the later steps leave oa
        /// unchanged, so success reflects the read alone.
        /// </summary>
        public IOutputArgs ReadJTFileAndPostProcess(ICadDocument cadDocument, string jtFilePath, int importActionId,
            NXAdvancedFileFormatImportPreferences importPreferences, ProgressTracker progressTracker)
        {
            IOutputArgs oa = new CoreOutputArgs { Success = false };
            // keep track of the highest Ids before we import this doc
            const int idCeilingInvalid = -1;
            int highestPartId = idCeilingInvalid;
            int highestGdtId = idCeilingInvalid;
            int highestInstanceId = idCeilingInvalid;
            int highestSupplGeomId = idCeilingInvalid;
            int highestAssemblyId = idCeilingInvalid;
            ICadProduct cadProduct = cadDocument.GetProduct();
            if (cadProduct.Parts.Any())
            {
                highestPartId = cadProduct.Parts.Max(s => s.Id);
            }
            if (cadProduct.Assemblies.Any())
            {
                highestAssemblyId = cadProduct.Assemblies.Max(s => s.Id);
            }
            if (cadProduct.GdtAnnotations.Any())
            {
                highestGdtId = cadProduct.GdtAnnotations.Max(s => s.Id);
            }
            if (cadProduct.Instances.Any())
            {
                highestInstanceId = cadProduct.Instances.Max(s => s.Id);
            }
            if (cadProduct.SupplementalGeometry.Any())
            {
                highestSupplGeomId = cadProduct.SupplementalGeometry.Max(s => s.Id);
            }

            // Captured before the read, so a default view is assigned at the end only when the
            // product had no imported views beforehand.
            bool SetDefaultViewAtEnd = !cadProduct.ImportedViews.Any();
            // OnReadDocument normally sets the logger first; called on its own, this falls back to
            // a console-and-report logger with no debug file, since the empty name stops
            // StartLogger adding one.
            if (logger == null)
            {
                logger = StartLogger("", cadDocument.GetOrCreateImportExportReport(importActionId));
            }

            // Taken before the read so the set difference below can pick out the root-assembly
            // instance that the JT read adds.
            IEnumerable<int> originalRootAssemblyInstanceIds = GetRootAssemblyInstanceIds(cadDocument);

            /* SELMEVEX-8230 */
            logger.LogInformation("calling ReadNXGeneratedJTFile, path: " + jtFilePath);
            oa = ReadNXGeneratedJTFile(jtFilePath, cadDocument, importActionId, importPreferences, progressTracker);
            logger.LogInformation("return value from ReadNXGeneratedJTFile:" + oa.Success.ToString());
            if (!oa.Success)
            {
                logger.LogError("    error message: "+oa.ErrorMessage);
                return oa;
            }
            //SELMEVEX - 7319
            if (viewIdToXYClipsMap != null)
            {
                logger.LogDebug("    Adding ViewXYClips");
                foreach (NXViewXYClips xyclips in viewIdToXYClipsMap.Values)
                {
                    logger.LogDebug("        Locating XYClips for view: " + xyclips.viewName);
                    // View names are looked up wrapped in single quotes, the same form FixCutViews
                    // matches against PublishedName.
                    INamedView theView = cadProduct.GetViewByName("'" + xyclips.viewName + "'");
                    if (theView != null)
                    {
                        theView.ClipX = (float)(xyclips.xClip);
                        theView.ClipY = (float)(xyclips.yClip);
                        float xyRatio = 1.6111112f;
                        // A non-positive WindowXYRatio preference keeps the built-in default
                        // ratio.
                        if (importPreferences.WindowXYRatio > 0)
                        {
                            xyRatio = (float)importPreferences.WindowXYRatio;
                        }
                        logger.LogDebug("            ViewXYClips: (" + theView.ClipX.ToString() + ", " + theView.ClipY.ToString() + ") for xyRatio: " + xyRatio.ToString());
                        // temp hack until we discover how to derive the view WindowSize
                        theView.WindowSize = (float)GetBestWindowSize(xyRatio, xyclips.xClip, xyclips.yClip);

                    } else
                    {
                        logger.LogDebug("            No ViewXYClips found.");
                    }
                }
            } else
            {
                logger.LogDebug("    No ViewXYClips to add");
            }

            DynamicAttributeId cadIdAttributeId = new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, "CADID", true);
            DynamicAttributeId selmevexAttributeId = new DynamicAttributeId(
                DynamicAttributeId.ImportedAttributeIdBase,
                "ANARKID",
                true
                );

            PopulateCadIdToPmiMap(cadDocument, cadIdAttributeId, highestGdtId);

            IEnumerable<int> outlyingRootAssemblyInstanceIds = GetRootAssemblyInstanceIds(cadDocument);
            // The new instance is one present now but not before the read, with an id above the
            // old highest. If none qualifies, FirstOrDefault yields 0 and the First call below
            // throws unless a root instance with id 0 exists.
            int newInstanceId = outlyingRootAssemblyInstanceIds.Except(originalRootAssemblyInstanceIds)
                .FirstOrDefault(id => id > highestInstanceId);
            ICadInstance instance = cadProduct.RootAssembly.Instances
                .First(i => i.Id == newInstanceId);

            // Cut views are added here, before binding, and corrected later by FixCutViews once
            // BindViewData has run.
            if (importPreferences.ImportCutViews)
            {
                AddCutViews(instance, cadDocument, importActionId, Path.GetDirectoryName(jtFilePath));
            }

            PopulateCadIdToInstanceMap(cadDocument, cadIdAttributeId, selmevexAttributeId, highestInstanceId);
            PopulateMissingPmiIds(cadDocument, highestPartId);

            // Each import-scope preference gates its own binding step; EScope.None skips that step
            // entirely.
            if (importPreferences.AttributeImportScope != EScope.None)
            {
                BindNxComponentAttributeData(cadDocument, highestInstanceId, importActionId);
            }

            if (importPreferences.SupplementalGeometryImportScope != EScope.None)
            {
                PopulateCadIdToSupplGeomMap(cadDocument, cadIdAttributeId, highestSupplGeomId);
                BindWireFrameGeometry(cadDocument, highestPartId);
                BindCustomNames();
            }

            if (importPreferences.PmiImportScope != EScope.None)
            {
                BuildPmiAttributes(cadDocument);
                BindViewData(cadDocument, highestPartId, importPreferences.MergeBodies);
            }

            //Note BindViewData must be run prior to FixCutViews
            if (importPreferences.ImportCutViews)
            {
                FixCutViews(instance, cadDocument);
            }

            FixViewOrder(cadDocument, highestPartId, highestAssemblyId);

            logger.LogInformation("RebuildOccurrenceTree . . .");
            // Rebuilt after views are reordered and before PMI associations, which are built
            // against the rebuilt tree.
            cadProduct.RebuildOccurrenceTree();

            if (importPreferences.PmiImportScope != EScope.None)
            {
                BuildPmiAssociations(cadDocument, highestPartId, importPreferences.MergeBodies);
            }

            var description = "Applying mesh settings...";
            progressTracker.SetStatus(description);
            logger.LogInformation(description);
            // Tessellation is applied before heavy-weight caps and edge pruning, so both of those
            // work on the tessellated meshes.
            ApplyMeshTessellation(ref cadDocument, importPreferences);
            logger.LogInformation("Finished " + description);

            // if the heavy-weigt mesh option is active, create the view cut meshes.
            if (importPreferences.HeavyWeightMeshSections)
            {
                description = "Adding heavy cross sections...";
                progressTracker.SetStatus(description);
                logger.LogInformation(description);
                ICapTool capTool = new CapTool(false, false);
                capTool.AddHeavyWeightViewCaps(cadDocument,
                                               importPreferences.CrossSectionCapColor,
                                               importPreferences.UsePartOccurrenceColor,
                                               importPreferences.CompressClippingPlaneCaps,
                                               progressTracker);
                logger.LogInformation("Finished " + description);
            }

            // PartIdToKnownEdgeCurvePids supplies the edge pids to keep for each part; the pruning
            // only touches parts tagged with this import action.
            MaybeRemoveUnknownEdgeCurves(ref cadDocument, importPreferences, importActionId, PartIdToKnownEdgeCurvePids);

            // NOTE kind of a weird case but here.
            //      if importing into a new doc and there were no views originally in the file
            //      then auto assign the isometric view by default to be good
            if (SetDefaultViewAtEnd)
            {
                cadProduct.AutoAssignDefaultView();
            }
            return oa;
        }

        /// <summary>
        /// Picks a window size from the clip extents and the width-to-height ratio, taking
        /// whichever extent dominates. Traces: ratio 2, xClip 4, yClip 1 gives max(4/2, 1) = 2;
        /// ratio 0.5, xClip 1, yClip 4 gives tmp 2 and max(1, 2) = 2.
        /// </summary>
        private static double GetBestWindowSize(double windowXyRatio, double xClip, double yClip)
        {
            if (windowXyRatio < 1f)
            {
                var tmp = yClip * windowXyRatio;
                return Math.Max(xClip, tmp);
            }
            return Math.Max(xClip / windowXyRatio, yClip);
        }

        /* Builds a new list of views on each dag view component, in the preferred order */
        private static void FixViewOrder(IEnumerable<ICadDagComponent> cadDagComponents, ICadDocument cadDocument)
        {
            foreach (ICadDagComponent cadDagComponent in cadDagComponents)
            {
                if (cadDagComponent.ViewCount == 0)
                {
                    continue;
                }

                Dictionary<string, INamedView> viewsByViewName =
                    cadDagComponent.Views.ToDictionary(v => v.PublishedName);

                // ToArray takes a snapshot because RemoveView changes the collection being walked.
                foreach (INamedView namedView in cadDagComponent.Views.ToArray())
                {
                    cadDagComponent.RemoveView(namedView);
                }

                foreach (string namedTestView in viewsByViewName.Keys.OrderBy(v => v, new NXViewNameComparer()))
                {
                    INamedView original = viewsByViewName[namedTestView];
                    INamedView copy = original.DeepCopy(cadDocument);
                    cadDagComponent.AddView(copy);
                }
            }
        }

        /// <summary>
        /// Restricts the reordering to assemblies and parts whose ids exceed the values recorded
        /// before this import, so views on earlier content are left as they were.
        /// </summary>
        private void FixViewOrder(ICadDocument cadDocument, int highestPartId, int highestAssemblyId)
        {
            using(logger.BeginScope("FixViewOrder"))
            {
                var parts = cadDocument.GetProduct().Parts.Where(p => p.Id > highestPartId);
                var assemblies = cadDocument.GetProduct().Assemblies.Where(a => a.Id > highestAssemblyId);

                logger.LogDebug("Assemblies . . .");
                FixViewOrder(assemblies, cadDocument);
                logger.LogDebug("Parts . . .");
                FixViewOrder(parts, cadDocument);
            }
        }

        /// <summary>
        /// For each recorded cut view found by quoted name on the instance's referenced assembly,
        /// orients every mapped PMI annotation to that view, notifies the document for each
        /// occurrence carrying the annotation, then moves the camera using the product bounding
        /// box. SingleOrDefault throws if two views share the name; returns early when no cut views
        /// were recorded.
        /// </summary>
        private void FixCutViews(ICadInstance instance, ICadDocument cadDocument)
        {
            if (viewIdToCutViewsMap == null || viewIdToCutViewsMap.Count == 0)
            {
                return;
            }
            logger.LogDebug(" inside cutViews with " + viewIdToCutViewsMap.Count.ToString() + " cut views to be considered");
            var bbox = cadDocument.GetProduct()
                                  .BoundingBox;
            foreach (var kvp in viewIdToCutViewsMap) {
                NXCutViewInfo viewInfo = kvp.Value;
                INamedView namedView = instance.ReferencedAssembly.Views
                    .SingleOrDefault(v => v.PublishedName == "'" + viewInfo.viewName + "'");
                if (namedView != null)
                {
                    foreach (uint pmiId in viewInfo.pmiIds)
                    {

                        if (cadIdToPmiMap.TryGetValue(pmiId, out List<ICadGdtAnnotation> anns) == true )
                        {
                            foreach ( ICadGdtAnnotation gdtAnnotation in anns)
                            {
                                JtViewUtil.OrientGdtForView(gdtAnnotation, namedView);
                                foreach (var occ in gdtAnnotation.OwnerComponent.Occurrences)
                                {
                                    // Occurrences holding no GDT node for this annotation get no
                                    // notification.
                                    ICadGdtOccurrence gdtOcc = occ.GdtNodes.FirstOrDefault(g => g.Gdt == gdtAnnotation);
                                    if (gdtOcc == null)
                                    {
                                        continue;
                                    }
                                    List<int> nodeIds = new List<int> { gdtOcc.Id };
                                    gdtOcc?.OwnerCadDoc.DocModifyNotification(gdtOcc, new DocUpdateArgs(null, nodeIds, DocUpdateType.ModifyOccurrencesInScene));
                                }
                            }
                        }
                    }
                    
                    namedView.AdjustCameraToAvoidClipping(bbox);
                }
            }
        }
        /// <summary>
        /// Debug file logging is opt-in: it is on only while a file exists at the debugFileSignal
        /// path.
        /// </summary>
        private bool ShouldWriteToDebugFile()
        {
            if (File.Exists(debugFileSignal))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Console and report sinks log at Information; a Debug-level file sink is added only when
        /// the signal file exists and a non-empty name is given.
        /// </summary>
        private IDisposableLogger StartLogger(string debugFileName, ImportExportReport report)
        {
            TranslationLoggerBuilder translationLoggerBuilder = new TranslationLoggerBuilder()
                .Console(LogLevel.Information)
                .Report(LogLevel.Information, report);

            if (ShouldWriteToDebugFile() && !string.IsNullOrEmpty(debugFileName))
            {
                translationLoggerBuilder = translationLoggerBuilder
                    .File(LogLevel.Debug, debugFileName, true);
            }

            return translationLoggerBuilder.Build();
        }

        protected override IOutputArgs OnReadDocument(string fileName, ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences,
            ProgressTracker progressTracker)
        {
            // Initialize to not need to delete Supplemental Geometry after PMIs are created
            needToDeleteSupplementalGeometryAfterCompositePMIsAreCreated = false;

            // Only NXAdvancedFileFormatImportPreferences are copied into nxAdvancedImportOptions;
            // other settings types leave those options as they were.
            if (importPreferences is NXAdvancedFileFormatImportPreferences advancedImportPreferences)
            {
                CopyFromPreferencesToOptions(ref advancedImportPreferences, ref nxAdvancedImportOptions);
            }

            processDebugFileName = GetProcessDebugFileName(fileName);
            ImportExportReport report = cadDocument.GetOrCreateImportExportReport(importActionId);
            using (IDisposableLogger logger = StartLogger(processDebugFileName, report))
            {
                // Published through the field so the other methods log through the same sinks
                // during this read.
                this.logger = logger;
                IOutputArgs oa = CheckPreRequisites();
                if (!oa.Success)
                {
                    return oa;
                }

                // The prerequisite result object is reused as the output, reset to failure so any
                // early return below reports failure.
                oa.Success = false;

                // When AKPERF is unset, a named mutex lets only one process read at a time; if it
                // cannot be taken within 3 seconds the read fails with a licence message. An
                // AbandonedMutexException means the previous holder exited without releasing, and
                // the mutex is then owned, so the read goes ahead.
                if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("AKPERF")))
                {
                    using (Mutex licensingMutex = new Mutex(false, "Selmevex NXOpen Application"))
                    {
                        try
                        {
                            if (!licensingMutex.WaitOne(TimeSpan.FromSeconds(3), false))
                            {
                                oa.ErrorMessage = "Advanced Format instance already running. Could not obtain license.";
                                return oa;
                            }
                        }
                        catch (AbandonedMutexException) { }

                        oa = ReadNXDocument(fileName, ref cadDocument, importActionId, importPreferences, progressTracker);
                    }
                }
                else
                {
                    oa = ReadNXDocument(fileName, ref cadDocument, importActionId, importPreferences, progressTracker);
                }
                return oa;
            }
        }

        /// <summary>
        /// Removes each space character one at a time until none remain; e.g. "a b c" becomes "ab
        /// c", then "abc". Only the plain space is removed, not tabs or other whitespace.
        /// </summary>
        public string StripBlanksFromName(string name)
        {
            while (name.Contains(" "))
            {
                int index = name.IndexOf(' ');
                string substring1 = name.Substring(0, index);
                string substring2 = name.Substring(index + 1);
                name = substring1 + substring2;
            }
            return name;
        }



        /// <summary>
        /// Builds a debug file name from the process id, numDuplicateFilenames when it is positive,
        /// and the input file's name without extension. If that name exists, numDuplicateDebugFiles
        /// counts up from 1 and is added to the name until no file exists. Spaces are stripped
        /// last; e.g. process 1234, input "my part.prt" and no clashes end in "_1234_mypart.txt".
        /// </summary>
        private string GetProcessDebugFileName(string fileName)
        {
            string debugFileName = "C:\\temp\\debug_NXImport_" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "_" + Path.GetFileNameWithoutExtension(fileName) + ".txt";
            if (numDuplicateFilenames > 0)
            {
                debugFileName = "C:\\temp\\debug_NXImport_" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "_" + numDuplicateFilenames.ToString(CultureInfo.InvariantCulture) + "_" + Path.GetFileNameWithoutExtension(fileName) + ".txt";
            }
 
            if (File.Exists(debugFileName))
            {
                numDuplicateDebugFiles = 0;
                while (File.Exists(debugFileName))
                {
                    numDuplicateDebugFiles++;

                    debugFileName = "C:\\temp\\debug_NXImport_" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) + "_" + numDuplicateFilenames.ToString(CultureInfo.InvariantCulture) + "_" + numDuplicateDebugFiles.ToString(CultureInfo.InvariantCulture) + "_" + Path.GetFileNameWithoutExtension(fileName) + ".txt";
                }
            }
            debugFileName = StripBlanksFromName(debugFileName);
            return debugFileName;
        }
        
    }
}
