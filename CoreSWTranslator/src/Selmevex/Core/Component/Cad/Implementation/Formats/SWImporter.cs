/*
 * Imports a SolidWorks part or assembly into a CAD document. DoImport loads or reuses the document
 * and creates the CAD document, then PopulateDag walks the feature tree. Component features become
 * CAD assemblies, parts and instances, reference features become supplemental geometry, and
 * weldments become assemblies holding one part per exported body. Part geometry is saved as a
 * Parasolid file, from the part or from a temporary part built from the component's bodies, and
 * read back through a kernel session; face names are then mapped to persistent ids so GDT
 * attachments can bind to faces. Static dictionaries keyed by instance key strings, model
 * documents and entity ids carry state through the recursion and are cleared when DoImport ends,
 * so the other members only work inside one DoImport call. Camera, exploded-view and display-state
 * helpers fill named views with fingerprints built from crumb paths of instance and entity ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swdimxpert;
using Selmevex.Core.Framework.Documents;
using CoreSWTranslator;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{

    /// <summary>
    /// Holds no instance state: every member is static, so one import at a time fills the shared
    /// dictionaries below, and DoImport's finally block empties the ones it lists.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class SWImporter
    {
        /// <summary>
        /// Bit flags for the kinds of reference geometry that may be shown in views. Each member is
        /// a separate power of two, so several kinds can be combined with | and tested with &amp;.
        /// </summary>
        [Flags]
        private enum VisibilityState : int
        {
            None = 0,
            Plane = 1,
            Csys = 2,
            Point = 4,
            Curve = 8,
            Axis = 16
        }

        /// <summary>
        /// Collects the kinds switched on by CheckReferenceGeometryVisibilityIn3DView;
        /// AddReferenceGeometryToComponentViews skips any geometry whose kind bit is off. Within
        /// this class bits are only ever added to it.
        /// </summary>
        private static VisibilityState referenceGeometryVisibilityState = VisibilityState.None;

        /// <summary>
        /// Set by SWTranslator.CreateCadDocument inside DoImport. Every product lookup, creation
        /// and removal in this class goes through it, so these helpers need DoImport to have
        /// reached that call.
        /// </summary>
        private static ICadDocument cadDocument;
        /// <summary>
        /// Keyed by CAD assembly id. HandlePartComponent adds a parent assembly here when one of
        /// its children needed a temporary part, or was a weldment that reported assembly features.
        /// </summary>
        private static readonly Dictionary<int, ICadAssembly> nonSharedAssemblies = new Dictionary<int, ICadAssembly>();
        /// <summary>
        /// Maps a model document, then a configuration key, to the CAD part or assembly built for
        /// it, so later instances of the same document and configuration reuse one DAG component.
        /// For assemblies and weldments the key is the dagCompKey from GetAssemblyCadInstanceKey,
        /// which may carry a body-name suffix.
        /// </summary>
        private static readonly Dictionary<IModelDoc2, Dictionary<string, ICadDagComponent>> swModelDocToCadEntityMap =
            new Dictionary<IModelDoc2, Dictionary<string, ICadDagComponent>>();
        /// <summary>
        /// Records the temporary part document behind a CAD part or weldment assembly, keyed by its
        /// id. Such components are never put in swModelDocToCadEntityMap, because each temporary
        /// part belongs to one component.
        /// </summary>
        private static readonly Dictionary<int, IPartDoc> cadCompIdToTempPartDocMap = new Dictionary<int, IPartDoc>();
        /// <summary>
        /// Maps an instance key, built by GetPartCadInstanceKey or GetAssemblyCadInstanceKey, to
        /// the CAD instance made for that occurrence. It stops the same occurrence being instanced
        /// twice. GetCrumbPath reads instance ids from it, so an occurrence missing here has no
        /// crumb path.
        /// </summary>
        internal static readonly Dictionary<string, ICadInstance> instanceKeyToCadInstanceMap = new Dictionary<string, ICadInstance>();
        /// <summary>
        /// Maps a CAD part id, then a kernel face name, to a persistent face id.
        /// MapFaceNamesToFaceIds fills it and BindGdtAssociations reads it to turn a face name into
        /// a face entity id.
        /// </summary>
        internal static readonly Dictionary<int, Dictionary<string, int>> cadPartIdToFaceNamesToIdsMap = new Dictionary<int, Dictionary<string, int>>();
        /// <summary>
        /// Maps a part document to its assembly annotation attachment records; within this class it
        /// is only cleared, when DoImport ends.
        /// </summary>
        internal static readonly Dictionary<IPartDoc, IList<AssemblyAnnotationAttachmentInfo>> swModelDocToAssemblyAnnotationMap =
           new Dictionary<IPartDoc, IList<AssemblyAnnotationAttachmentInfo>>();
        /// <summary>
        /// Maps a SolidWorks annotation to the CAD GDT annotation made for it; within this class it
        /// is only cleared, when DoImport ends.
        /// </summary>
        internal static readonly Dictionary<IAnnotation, ICadGdtAnnotation> swAnnotationToCadDocGdtMap = new Dictionary<IAnnotation, ICadGdtAnnotation>();
        /// <summary>
        /// Maps a CAD entity id to the GDT attachment records (annotation owner id, GDT id, face
        /// name) that are waiting to be bound. BindGdtAssociations reads them by part id.
        /// FixGdtAnnotationMap moves records filed under a weldment assembly id to the cut-list
        /// part whose faces carry the matching names.
        /// </summary>
        internal static readonly Dictionary<int, List<AnnotationAttachmentNameInfo>> cadDocIdToGdtAttachmentMap = new Dictionary<int, List<AnnotationAttachmentNameInfo>>();
        /// <summary>
        /// Splits a Parasolid face name into its parts. For example, "Face1ANARKBODY-Plate1" gives
        /// name "Face1" and bodyName "Plate1". A trailing "SELMEVEX-&lt;digits&gt;" gives id. Both
        /// tails are optional, and the lazy groups make name stop where a tail begins.
        /// </summary>
        private static readonly Regex nameAndIdExtracter = new Regex("(?<name>.*?)(?:ANARKBODY-(?<bodyName>.*?))?(?:SELMEVEX-(?<id>[0-9]*))?$");
        /// <summary>
        /// Keyed by a model document id; within this class it is only cleared, when DoImport ends.
        /// </summary>
        internal static readonly Dictionary<int, List<AssemblySyntheticAnnotationAttachmentInfo>> swModelDocIdToAssemblySyntheticAnnotationMap =
            new Dictionary<int, List<AssemblySyntheticAnnotationAttachmentInfo>>();

        // a boolean to check the case whether the document is opened by Selmevex CORE
        // or it is already open
        internal static bool IsDocOpenedByCore;

        // error tolerance for comparing floats to 0
        private const double Epsilon = 1e-5;

        /// <summary>
        /// Loaded at the start of DoImport. The scope checks in GetCustomProperties, the
        /// reference-geometry handlers, ProcessDisplayStates and ProcessExplodeView all read it,
        /// and ReadParasolidFile writes IgnoreWireframes into it before each load.
        /// </summary>
        private static SWAdvancedImportOptions importOptions;

        /// <summary>
        /// Callers test Success on the result before using the kernel, and terminate the session in
        /// a finally block even when loading fails partway.
        /// </summary>
        private static IOutputArgs InitializeParasolidSession(out ICadKernel outPsKernel)
        {
            return PsUtility.InitializeParasolidSession(out outPsKernel);
        }

        /// <summary>
        /// Pairs with InitializeParasolidSession; each caller here runs it after deleting the root
        /// assembly it loaded.
        /// </summary>
        private static void TerminateParasolidSession(ICadKernel inPsKernel)
        {
            PsUtility.TerminateParasolidSession(inPsKernel);
        }

        /// <summary>
        /// Opens the input file from a document specification and makes it the active document. If
        /// no specification comes back, nothing is opened and ActiveDocument keeps its value.
        /// Otherwise IsDocOpenedByCore becomes true even when OpenDoc7 returns null, so DoImport's
        /// null check is what catches a failed open.
        /// </summary>
        private static void OpenDocument()
        {
            var docSpec = SWTranslator.SolidWorksApp.GetOpenDocSpec(SWTranslator.InputFilePath) as IDocumentSpecification;
            if (docSpec == null)
            {
                return;
            }
            // Hidden components are ignored, and the open runs silently without the interactive
            // advanced-open step, so no dialog waits for a user.
            docSpec.IgnoreHiddenComponents = true;
            docSpec.InteractiveAdvancedOpen = false;
            docSpec.Silent = true;
            SWTranslator.ActiveDocument = SWTranslator.SolidWorksApp.OpenDoc7(docSpec);
            IsDocOpenedByCore = true;
        }

        /// <summary>
        /// Only assemblies are touched. Lightweight components are resolved before the DAG is
        /// built, so later calls that read component models and bodies see fully loaded components;
        /// with no lightweight components the resolve call is skipped.
        /// </summary>
        private static void FullyResolveAssemblyComponents()
        {
            if (SWTranslator.ActiveDocument == null || !(SWTranslator.ActiveDocument is IAssemblyDoc))
                return;

            var assembly = SWTranslator.ActiveDocument as IAssemblyDoc;
            if (assembly.GetLightWeightComponentCount() > 0)
            {
                assembly.ResolveAllLightWeightComponents(false);
            }
        }

        /// <summary>
        /// Sets SWTranslator.ActiveDocument to the input file. Without a running SolidWorks the
        /// file is simply opened. With one running, the active document is kept if its path equals
        /// the input path exactly. Otherwise every loaded document is searched for that path and
        /// the match is activated, and the file is opened only when none matches.
        /// </summary>
        private static void LoadFile()
        {
            if (!SWTranslator.SolidWorksAlreadyRunning)
            {
                OpenDocument();
            }
            else
            {
                // use existing document
                SWTranslator.ActiveDocument = SWTranslator.SolidWorksApp.ActiveDoc as IModelDoc2;
                // Reuse is decided by exact string comparison of GetPathName with the input path,
                // so a path written differently is not seen as the same document.
                if (SWTranslator.ActiveDocument != null && SWTranslator.ActiveDocument.GetPathName() == SWTranslator.InputFilePath)
                {
                    return;
                }

                // Cleared so the check at the end tells whether the search below found the
                // document.
                SWTranslator.ActiveDocument = null;

                // With no documents loaded the file is opened here. The search that follows may
                // then find it among the documents, and the final null check keeps it from being
                // opened a second time when this open worked.
                if (SWTranslator.SolidWorksApp.GetDocumentCount() == 0)
                {
                    // there are no loaded docs at all, so open doc now.
                    OpenDocument();
                }

                var docs = (object[])SWTranslator.SolidWorksApp.GetDocuments();
                foreach (object o in docs)
                {
                    var imodel = (IModelDoc2)o;
                    if (imodel.GetPathName() != SWTranslator.InputFilePath)
                    {
                        continue;
                    }
                    int intRet = 0;
                    // The activation error arrives in intRet. Only the generic activation error is
                    // treated as fatal, and ActiveDocument is then read back from the application.
                    SWTranslator.SolidWorksApp.ActivateDoc3(SWTranslator.InputFilePath, false, 1, ref intRet);
                    if (intRet == (int)swActivateDocError_e.swGenericActivateError)
                    {
                        throw new ApplicationException("Document could not be activated.");
                    }
                    SWTranslator.ActiveDocument = SWTranslator.SolidWorksApp.ActiveDoc as IModelDoc2;
                    break;
                }

                // Reached when no loaded document has the input path, or when activation left no
                // active document.
                if (SWTranslator.ActiveDocument == null)
                {
                    // this doc is not loaded, so open doc from file.
                    OpenDocument();
                }
            }
        }

        /// <summary>
        /// Makes the open document with the same path as swModelDoc the active one, and returns the
        /// document that was active before so DeActivateSubComponentDocument can restore it.
        /// Returns null when swModelDoc is already active, which callers use to skip restoring. If
        /// no open document has that path, nothing is activated but the previous document is still
        /// returned.
        /// </summary>
        internal static IModelDoc2 ActivateSubComponentDocument(IModelDoc2 swModelDoc)
        {
            var currentDocument = SWTranslator.SolidWorksApp.ActiveDoc as IModelDoc2;
            if (currentDocument.GetPathName() == swModelDoc.GetPathName())
            {
                return null;
            }

            int intRet = 0;
            var docs = (object[])SWTranslator.SolidWorksApp.GetDocuments();
            foreach (object o in docs)
            {
                var imodel = (IModelDoc2)o;
                if (imodel.GetPathName() != swModelDoc.GetPathName())
                {
                    continue;
                }
                SWTranslator.SolidWorksApp.ActivateDoc3(swModelDoc.GetPathName(), false, 1, ref intRet);
                if (intRet == (int)swActivateDocError_e.swGenericActivateError)
                {
                    throw new ApplicationException("Document could not be activated.");
                }
                break;
            }
            return currentDocument;
        }

        /// <summary>
        /// Undoes ActivateSubComponentDocument: the currently active document is closed by its
        /// title and swModelDocToBeActivated is activated again. Nothing happens when that document
        /// is already active. Callers run this in a finally block, and only when the activate call
        /// returned a document.
        /// </summary>
        internal static void DeActivateSubComponentDocument(IModelDoc2 swModelDocToBeActivated)
        {
            var currentDocument = SWTranslator.SolidWorksApp.ActiveDoc as IModelDoc2;
            if (currentDocument.GetPathName() == swModelDocToBeActivated.GetPathName())
            {
                return;
            }
            int intRet = 0;
            SWTranslator.SolidWorksApp.CloseDoc(currentDocument.GetTitle());
            SWTranslator.SolidWorksApp.ActivateDoc3(swModelDocToBeActivated.GetPathName(), false, 1, ref intRet);
        }

        /// <summary>
        /// Converts a SolidWorks transform into a Matrix4x4. ArrayData holds rotation in elements 0
        /// to 8, translation in 9 to 11 and a uniform scale in 12. The first two rotation rows go
        /// to SetRotations and the translation row to SetTranslate. Only the translation entries
        /// M41 to M43 are multiplied by the scale: translation (0.1, 0, 0.2) with scale 2 gives
        /// (0.2, 0, 0.4), and the rotation part is left as read.
        /// </summary>
        internal static Matrix4x4 GetTransform(IMathTransform swTransform)
        {
            Matrix4x4 transform = new Matrix4x4();
            var dData = (double[])swTransform.ArrayData;
            transform.SetRotations(new Vector3d(dData[0], dData[1], dData[2]), new Vector3d(dData[3], dData[4], dData[5]));
            transform.SetTranslate(new Vector3d(dData[9], dData[10], dData[11]));
            double scale = dData[12];

            transform.M41 *= scale;
            transform.M42 *= scale;
            transform.M43 *= scale;

            return transform;
        }

        /// <summary>
        /// Gives a component's placement relative to its parent. The component's transform to the
        /// top-level space is multiplied by the inverse of the parent's: a child at (5, 0, 0) in a
        /// parent placed at (2, 0, 0), with no rotation, gets a translation of (3, 0, 0). The root
        /// component gets a default matrix.
        /// </summary>
        private static Matrix4x4 GetTransform(IComponent2 swComponent, IMathTransform swParentTransform)
        {
            if (swComponent.IsRoot())
            {
                return new Matrix4x4();
            }

            return GetTransform(swComponent.Transform2.Multiply(swParentTransform.Inverse()) as IMathTransform);
        }

        /// <summary>
        /// Saves a part document to psFilePath in the given configuration; the output format
        /// follows the .x_t extension the callers use. The configuration is shown first so the
        /// export reflects it. Returns false when SaveAs fails, after logging the error and warning
        /// codes.
        /// </summary>
        private static bool ConvertToParasolid(string psFilePath, IModelDoc2 swPart, string configurationName)
        {
            // Sets numeric application preference 89 to 0 before every export.
            SWTranslator.SolidWorksApp.SetUserPreferenceIntegerValue(89, 0);
            swPart.ShowConfiguration2(configurationName);
            int errors = 0;
            int warnings = 0;
            // SaveAs runs with no option flags and no export data object; errors and warnings come
            // back only as the two codes.
            var saveSuccess = swPart.Extension.SaveAs(psFilePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, 0, null,
                                                 ref errors, ref warnings);
            if (!saveSuccess)
            {
                SWTranslator.logger.Log(LogLevel.Error, "Error saving part document to Parasolid : " + errors + " " + warnings);
            }
            return saveSuccess;
        }

        /// <summary>
        /// Records, for one CAD part, which persistent face id each named kernel face has; unnamed
        /// faces are skipped. When two faces share a name, the first id seen stays in the map and
        /// later different ids are only logged: faces named Face1 with ids 7 and then 9 leave Face1
        /// mapped to 7.
        /// </summary>
        private static void MapFaceNamesToFaceIds(int cadPartId, IKernelPart kernelPart)
        {
            Dictionary<string, int> faceNamesToFaceIdsMap;
            if (!cadPartIdToFaceNamesToIdsMap.TryGetValue(cadPartId, out faceNamesToFaceIdsMap))
            {
                faceNamesToFaceIdsMap = new Dictionary<string, int>();
                cadPartIdToFaceNamesToIdsMap.Add(cadPartId, faceNamesToFaceIdsMap);
            }
            foreach (IKernelFace face in kernelPart.GetKernelFaces())
            {
                string faceName = face.GetName();
                if (string.IsNullOrEmpty(faceName))
                {
                    continue;
                }
                int persistentFaceId;
                if (!faceNamesToFaceIdsMap.TryGetValue(faceName, out persistentFaceId))
                {
                    faceNamesToFaceIdsMap.Add(faceName, face.FacePersistentId);
                } 
                else if (persistentFaceId != face.FacePersistentId)
                {
                    SWTranslator.logger.LogDebug("FaceName: {faceName}  was not unique: {curId} != {persistentId}", faceName, persistentFaceId, face.FacePersistentId);
                }
            }
        }

        /// <summary>
        /// Attaches the faces named by a CAD part's pending GDT records. It needs both the records
        /// in cadDocIdToGdtAttachmentMap and the face map from MapFaceNamesToFaceIds for the same
        /// part id, so callers run MapFaceNamesToFaceIds first; without either, nothing is bound.
        /// Records whose face name has no entry are skipped silently and stay in the list.
        /// </summary>
        internal static void BindGdtAssociations(int cadPartId)
        {
            List<AnnotationAttachmentNameInfo> attachmentInfos;
            if (!cadDocIdToGdtAttachmentMap.TryGetValue(cadPartId, out attachmentInfos))
            {
                return;
            }
            Dictionary<string, int> faceNamesToIdMapping;
            if (!cadPartIdToFaceNamesToIdsMap.TryGetValue(cadPartId, out faceNamesToIdMapping))
            {
                return;
            }
            foreach (AnnotationAttachmentNameInfo info in attachmentInfos)
            {
                var annotation = cadDocument.GetProduct().GdtAnnotationById(info.annotationOwnerId, info.gdtId);
                if (faceNamesToIdMapping.ContainsKey(info.faceName))
                {
                    var faceId = faceNamesToIdMapping[info.faceName];
                    annotation.AddGdtAssociation(new CoreEntityId(EntityType.Face, faceId, cadPartId));
                }
            }
        }

        /// <summary>
        /// Turns every wire-only kernel part in kernelPartIds into Curve supplemental geometry on
        /// cadDagComponent. Each carries both its B-rep data and a polyline tessellation, and is
        /// offered to the component's views under the Curve visibility bit. The wire ids are then
        /// removed from the caller's list, so what remains are the parts that should become bodies.
        /// </summary>
        private static void TransferCurveGeometry(ArrayList kernelPartIds, ICadDagComponent cadDagComponent,
                                                  ICadKernel kernel, IComponent2 swComponent)
        {
            var curveIds = new List<int>();

            IKernelFactory kernelFactory = kernel.GetFactory();

            foreach (int partId in kernelPartIds)
            {
                IKernelPart part = kernelFactory.CreateKernelPart(kernel, new KernelId(partId));
                // Wire parts are the ones IsWire reports; their ids are collected here and taken
                // out of the list only after the loop.
                if (!part.IsWire()) continue;
                curveIds.Add(partId);

                ICadSupplementalGeometry csg = cadDagComponent.CreateCadGeometry(null,
                                                                                 SupplementalGeometryType.Curve);
                csg.PublishedName = csg.Name = part.GetName();
                int dataSize = 0;
                byte[] data = part.GetBrepData(out dataSize);
                IPrimitives pl = part.TessellateAsPolyline();

                csg.CreateBrepCurveData(data, (Primitives)pl);
                cadDagComponent.AddGeometry(csg);
                // No SolidWorks feature backs these curves, so null is passed, and only the Curve
                // bit of referenceGeometryVisibilityState decides whether views show them.
                AddReferenceGeometryToComponentViews(null, swComponent, cadDagComponent, csg,
                    VisibilityState.Curve);
            }

            // Removal happens after the loop because changing an ArrayList while enumerating it
            // throws. ArrayList.Remove compares boxed ints by value, so each wire id is found.
            foreach (int cn in curveIds)
            {
                kernelPartIds.Remove(cn);
            }
        }

        /// <summary>
        /// Loads a Parasolid file into the kernel session and returns the ids of all parts in it,
        /// or null when loading fails or gives no root assembly. Part ids are taken first, then
        /// every assembly instance and assembly entity is deleted. The caller still owns
        /// rootAssembly and deletes it with DeleteRootAssembly.
        /// </summary>
        private static ArrayList ReadParasolidFile(string psFilePath, ICadKernel kernel, out IKernelAssembly rootAssembly)
        {
            /*
             * We ignore wireframes as curves since we don't want to use the tessellated version.
             * We later on import curves that are constituents of composite curves.
             */
            importOptions.IgnoreWireframes = importOptions.ImportSupplementalGeometryScope == EScope.Exclude;

            // Callers treat a null result like an empty file and build no geometry from it.
            IOutputArgs outArgs = kernel.LoadFile(psFilePath, EInteropFormats.Parasolid_x_t, importOptions, out rootAssembly);
            if (rootAssembly == null || !outArgs.Success)
            {
                return null;
            }

            //List of all the part ids that were found after loading the parasolid file.
            ArrayList partIds = rootAssembly.GetAllPartIds();

            // Instances are deleted before the assemblies they belong to, and the part ids
            // gathered above stay valid for the caller.
            foreach (int instanceId in rootAssembly.GetAllAssemblyInstanceIds())
            {
                kernel.DeleteEntity(instanceId);
            }
            foreach (int assemblyId in rootAssembly.GetAllAssemblyIds())
            {
                kernel.DeleteEntity(assemblyId);
            }

            return partIds;
        }

        /// <summary>
        /// Copies the kernel part's geometry into a new body on cadPart. The configuration name is
        /// passed on, and other methods here look the body up by that name. Any exception goes to
        /// TidySessionAndQuarantinePart instead of propagating, so callers carry on with face
        /// mapping and clean-up whatever happened.
        /// </summary>
        private static void BuildCadPart(ICadKernel kernel, IKernelPart pkPart, ICadPart cadPart, string configurationName)
        {
            try
            {
                PsUtility.TransferPartGeometryToNewBody(pkPart, cadPart, configurationName, importOptions);
            }
            catch (Exception e)
            {
                PsUtility.TidySessionAndQuarantinePart(cadPart, e, kernel);
            }
        }

        /// <summary>
        /// Reads one exported part file and fills cadPart with a single body. A single kernel part
        /// is used directly. With several, unwanted parts are filtered out, wire parts become curve
        /// geometry, and the rest are combined into one part when more than one is left. The chosen
        /// part is built into cadPart, its face names are mapped, pending GDT records are bound,
        /// and it is deleted from the session. Errors are logged as a warning, and the finally
        /// block frees the root assembly and the session.
        /// </summary>
        private static void ReadParasolidFileAndGenerateBrepData(string psFilePath, ref ICadPart cadPart, IComponent2 swComponent, string configurationName)
        {
            IKernelAssembly rootAssembly = null;
            ICadKernel kernel = null;
            try
            {

                if (!InitializeParasolidSession(out kernel).Success)
                {
                    return;
                }

                ArrayList partIds = ReadParasolidFile(psFilePath, kernel, out rootAssembly);
                if (partIds != null && partIds.Count > 0)
                {
                    var primaryPartId = 0;
                    if (partIds.Count > 1)
                    {
                        ArrayList includeField = kernel.FilterUnwantedParts(partIds, importOptions);
                        TransferCurveGeometry(includeField, cadPart, kernel, swComponent);

                        // For example, ids [10, 11, 12] where 12 is a wire part leave [10, 11]
                        // after TransferCurveGeometry, and those two are combined into the single
                        // id that CombineDisjointBodiesInSamePart returns.
                        if (includeField.Count > 1)
                        {
                            // Combine parts that are disjoint in the same part to make them a single body.
                            primaryPartId = kernel.CombineDisjointBodiesInSamePart(includeField);
                        }
                        else if (includeField.Count == 1)
                        {
                            primaryPartId = (int)includeField[0];
                        }
                    }
                    else if (partIds.Count == 1)
                    {
                        primaryPartId = (int)partIds[0];
                    }

                    // Building, name mapping and GDT binding all read this kernel part, so they
                    // must finish before DeleteEntity removes it from the session.
                    var kernelAssemblyPart = kernel.GetFactory().CreateKernelPart(kernel, new KernelId(primaryPartId));

                    BuildCadPart(kernel, kernelAssemblyPart, cadPart, configurationName);
                    MapFaceNamesToFaceIds(cadPart.Id, kernelAssemblyPart);
                    BindGdtAssociations(cadPart.Id);
                    kernel.DeleteEntity(primaryPartId);
                }

            }
            catch (Exception)
            {
                SWTranslator.logger.Log(LogLevel.Warning, "An exception occurred while reading Parasolid data.");
            }
            finally
            {
                if (rootAssembly != null)
                {
                    kernel.DeleteRootAssembly(rootAssembly);
                }
                if (kernel != null) TerminateParasolidSession(kernel);
            }
        }

        /// <summary>
        /// Creates an empty CAD part in the product and tags it with the import action id; the
        /// caller adds the name and geometry later.
        /// </summary>
        private static ICadPart CreateCadPart()
        {
            ICadPart cadPart = cadDocument.GetProduct().CreateCadPart();
            cadPart.ActionId = SWTranslator.ImportActionId;
            return cadPart;
        }

        /// <summary>
        /// Registers a DAG component under a document and configuration key. The first registration
        /// for a pair wins: a later call with the same pair leaves the existing entry in place.
        /// </summary>
        private static void AddItemToModelDocToCadDagComponentMap(IModelDoc2 swModelDoc,
                                                                  string configurationName,
                                                                  ICadDagComponent cadDagComponent)
        {
            Dictionary<string, ICadDagComponent> itemMap;
            if (!swModelDocToCadEntityMap.TryGetValue(swModelDoc, out itemMap))
            {
                itemMap = new Dictionary<string, ICadDagComponent>();
                swModelDocToCadEntityMap.Add(swModelDoc, itemMap);
            }
            ICadDagComponent component;
            if (!itemMap.TryGetValue(configurationName, out component))
            {
                itemMap.Add(configurationName, cadDagComponent);
            }
        }

        /// <summary>
        /// Returns the DAG component registered for a document and configuration key, or null when
        /// the document or the key is unknown. A null configuration name returns whichever entry
        /// the inner dictionary enumerates first.
        /// </summary>
        public static ICadDagComponent GetCadDagComponent(IModelDoc2 swModelDoc, string configurationName)
        {
            Dictionary<string, ICadDagComponent> itemMap;
            if (!swModelDocToCadEntityMap.TryGetValue(swModelDoc, out itemMap))
            {
                return null;
            }

            if (configurationName == null)
            {
                return itemMap.Values.FirstOrDefault();
            }
            ICadDagComponent component;
            return itemMap.TryGetValue(configurationName, out component) ? component : null;
        }

        /// <summary>
        /// Uses the indexer, so an id never stored in cadCompIdToTempPartDocMap throws
        /// KeyNotFoundException rather than returning null.
        /// </summary>
        internal static IPartDoc GetTempPartDocFromCadComponentId(int cadComponentId)
        {
            return cadCompIdToTempPartDocMap[cadComponentId];
        }

        /// <summary>
        /// Drops the instance key and removes the instance and the assembly from the product. It
        /// does not take the instance out of its parent assembly; every caller does that with
        /// RemoveInstance just before.
        /// </summary>
        private static void RemoveCadAssemblyAndInstanceFromDocument(ICadAssembly cadAssembly, ICadInstance cadAssemblyInstance, string instanceKey)
        {
            instanceKeyToCadInstanceMap.Remove(instanceKey);
            cadDocument.GetProduct().RemoveInstance(cadAssemblyInstance);
            cadDocument.GetProduct().RemoveAssembly(cadAssembly);
        }

        /// <summary>
        /// Undoes a part and its instance. The key is dropped, the instance leaves its parent and
        /// the product, and the part leaves the product. The caller's variable is set to null
        /// through ref, which is how FindOrCreateCadPartAndInstance ends up returning null.
        /// </summary>
        private static void RemoveCadPartAndInstanceFromDocument(
            ref ICadPart cadPart, ICadInstance cadPartInstance, ICadAssembly parentCadAssembly, string instanceKey)
        {
            instanceKeyToCadInstanceMap.Remove(instanceKey);

            parentCadAssembly.RemoveInstance(cadPartInstance);
            cadDocument.GetProduct().RemoveInstance(cadPartInstance);
            cadDocument.GetProduct().RemovePart(cadPart);
            cadPart = null;
        }

        /// <summary>
        /// Points the instance at cadPart, names and places it, and adds it to parentCadAssembly.
        /// ReferencedEntity is set first because GetCustomProperties sends an instance's properties
        /// to its referenced entity. With an empty configuration name, no properties are read.
        /// </summary>
        public static void AddCadPartToInstance(ICadInstance cadPartInstance, ICadPart cadPart, string instanceName,
            Matrix4x4 transform, string configurationName, bool isTopLevel, ICadAssembly parentCadAssembly, IModelDoc2 swPart)
        {
            cadPartInstance.ReferencedEntity = cadPart;
            SetEntityName(cadPartInstance, instanceName);
            cadPartInstance.SetTransform(transform);
            cadPartInstance.ActionId = SWTranslator.ImportActionId;

            if (!string.IsNullOrEmpty(configurationName))
            {
                GetCustomProperties(swPart, cadPartInstance, configurationName, isTopLevel);
            }
            parentCadAssembly.AddInstance(cadPartInstance);
        }

        /// <summary>
        /// Finds or creates the CAD part for a part component and configuration, gives it an
        /// instance under parentCadAssembly, and fills new parts with geometry; isNew reports
        /// whether the part was created here. The result is null when the instance was created in
        /// this call and the part then ended with no faces or modifiable bodies, or had bodies that
        /// did not export. In both cases the part and instance are removed again.
        /// </summary>
        internal static ICadPart FindOrCreateCadPartAndInstance(ICadAssembly parentCadAssembly, IModelDoc2 swTempPart, string instanceName, Matrix4x4 transform,
                                                                IModelDoc2 originalswPart, string instanceKey, bool isTopLevel, IComponent2 swComponent, out bool isNew)
        {
            isNew = false;
            // A temporary part, when given, supplies the geometry and the lookup key; the original
            // part still supplies names and properties.
            var part = swTempPart ?? originalswPart;
            // Top-level parts use the active configuration of the active document; components use
            // the configuration they reference.
            string configurationName = isTopLevel ? SWTranslator.ActiveDocument.ConfigurationManager.ActiveConfiguration.Name : swComponent.ReferencedConfiguration;
            // Temporary parts are never registered in swModelDocToCadEntityMap, so for them this
            // lookup finds nothing and a new part is created.
            var cadPart = GetCadDagComponent(part, configurationName) as ICadPart;

            // When no registered part was found, a top-level occurrence whose key contains "3D
            // View" reuses the component stored in
            // AnnotationDataImporter.cadDagComponentForView3D.
            if (cadPart == null && isTopLevel && instanceKey.Contains("3D View") && AnnotationDataImporter.cadDagComponentForView3D != null)
            {
                cadPart = AnnotationDataImporter.cadDagComponentForView3D as ICadPart;
            }

            // New top-level parts are stored as cadDagComponentForView3D, which makes them
            // available for that reuse.
            if (cadPart == null)
            {
                isNew = true;
                cadPart = CreateCadPart();
                if (isTopLevel)
                {
                    AnnotationDataImporter.cadDagComponentForView3D = cadPart;
                }
                var name = Path.GetFileNameWithoutExtension(originalswPart.GetPathName());
                SetEntityName(cadPart, name);
                GetCustomProperties(originalswPart, cadPart, configurationName, isTopLevel);
            }

            var isCadPartInstanceNew = false;
            ICadInstance cadPartInstance = null;
            // A new part always gets a new instance; an existing part reuses the instance
            // registered for this key, if there is one.
            if (!isNew)
            {
                instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out cadPartInstance);
            }

            if (cadPartInstance == null)
            {
                isCadPartInstanceNew = true;
                cadPartInstance = cadDocument.GetProduct().CreateCadInstance();
                AddCadPartToInstance(cadPartInstance, cadPart, instanceName, transform,
                                     configurationName, isTopLevel, parentCadAssembly, originalswPart);
                ICadInstance instance;
                // If the key already maps to another instance, the old mapping is kept and only
                // logged, even though the new instance has already been added to the parent.
                if (!instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out instance))
                {
                    instanceKeyToCadInstanceMap.Add(instanceKey, cadPartInstance);
                }
                else if (instance.Id != cadPartInstance.Id)
                {
                    SWTranslator.logger.LogDebug("InstanceKey {key} already has instance.Id {instId} not {expected}", instanceKey, instance.Id, cadPartInstance.Id);
                }
            }

            // Geometry is generated for new parts, and for existing parts that lack a body named
            // after this configuration.
            if (isNew || cadPart.BodyByName(configurationName) == null)
            {
                var swComponentCrumbPath = GetCrumbPath(swComponent, null);
                bool hasBodies = false;
                bool isConverted = false;
                // A fresh GUID names each export, so repeated exports into the temporary folder do
                // not overwrite one another.
                var psFilePath = SWTranslator.TempFolderPath + Path.DirectorySeparatorChar + Guid.NewGuid() + ".x_t";

                try
                {
                    // A part with no bodies at all is not exported; further down it is kept as a
                    // part without geometry.
                    hasBodies = ((IPartDoc)part).GetBodies2((int)swBodyType_e.swAllBodies, true) != null;
                    if (swComponentCrumbPath != null)
                    {
                        AnnotationDataImporter.GetPartAnnotationsAndViews(swTempPart as IPartDoc, originalswPart as IPartDoc, cadPart, configurationName,
                            importOptions, isTopLevel, isNew, swComponentCrumbPath, swComponent);
                    }
                    else
                    {
                        SWTranslator.logger.Log(LogLevel.Error, "Views could not be imported for " + swComponent.Name2 +
                            " since an error occurred when retrieving crumb path.");
                    }

                    if (hasBodies)
                    {
                        isConverted = ConvertToParasolid(psFilePath, part, configurationName);
                    }
                }
                catch (Exception e)
                {
                    SWTranslator.logger.LogError(e, "An error occurred while importing annotations or geometry for {Name2}", swComponent.Name2);
                }

                // After a successful export, the file is read into the part and deleted.
                // RefreshOccurrenceTree runs before the views are filled because
                // AddBodyOccurrenceToView walks cadPart.Occurrences.
                if (isConverted)
                {
                    ReadParasolidFileAndGenerateBrepData(psFilePath, ref cadPart, swComponent, configurationName);

                    File.Delete(psFilePath);
                    cadDocument.GetProduct().RefreshOccurrenceTree();

                    if (isNew)
                    {
                        foreach (var view in cadPart.Views)
                        {
                            AddBodyOccurrenceToView(view, cadPart, configurationName);
                        }
                    }
                    if (string.IsNullOrEmpty(cadPart.Name))
                    {
                        SetEntityName(cadPart, Path.GetFileNameWithoutExtension(originalswPart.GetPathName()));
                    }
                    // Only parts that ended up with faces or modifiable bodies are registered for
                    // reuse; for a temporary part, its document is recorded by CAD id instead.
                    if (cadPart.CurrentFaceCount > 0 || cadPart.ModifiableBodiesCount > 0)
                    {
                        if (swTempPart == null)
                        {
                            AddItemToModelDocToCadDagComponentMap(originalswPart, configurationName, cadPart);
                        }
                        else
                        {
                            cadCompIdToTempPartDocMap[cadPart.Id] = swTempPart as IPartDoc;
                        }
                    }
                    else if (isCadPartInstanceNew)
                    {
                        RemoveCadPartAndInstanceFromDocument(ref cadPart, cadPartInstance, parentCadAssembly, instanceKey);
                    }
                }
                else if (!hasBodies)
                {
                    cadPart.HasGeometry = false;
                    if (string.IsNullOrEmpty(cadPart.Name))
                    {
                        SetEntityName(cadPart, Path.GetFileNameWithoutExtension(originalswPart.GetPathName()));
                    }
                    if (swTempPart == null)
                    {
                        AddItemToModelDocToCadDagComponentMap(originalswPart, configurationName, cadPart);
                    }
                    else
                    {
                        cadCompIdToTempPartDocMap[cadPart.Id] = swTempPart as IPartDoc;
                    }
                }
                else if (isCadPartInstanceNew)
                {
                    RemoveCadPartAndInstanceFromDocument(ref cadPart, cadPartInstance, parentCadAssembly, instanceKey);
                }
            }

            return cadPart;
        }

        /// <summary>
        /// Name2 holds the component's path through its parent assemblies, separated by '/'. Only
        /// the last segment is returned, so "Sub-1/Bolt-2" gives "Bolt-2", and a name without '/'
        /// comes back whole.
        /// </summary>
        internal static string GetSolidworksComponentName(IComponent2 swComponent)
        {
            string name2 = swComponent.Name2;
            int index = name2.LastIndexOf('/');
            if (index != -1)
            {
                return name2.Substring(index + 1);
            }
            return name2;
        }

        /// <summary>
        /// Creates a CAD assembly named after the component's document file, or returns null when
        /// the component has no model document. The empty configuration name makes
        /// GetCustomProperties read document-level properties, and since an assembly is not an
        /// instance, the summary-info attributes too.
        /// </summary>
        private static ICadAssembly CreateCadAssembly(IComponent2 swComponent, bool isTopLevel)
        {
            var swModel = swComponent.GetModelDoc2() as IModelDoc2;
            if (swModel == null)
            {
                return null;
            }

            var cadAssembly = cadDocument.GetProduct().CreateCadAssembly();
            SetEntityName(cadAssembly, Path.GetFileNameWithoutExtension(swModel.GetPathName()));
            cadAssembly.ActionId = SWTranslator.ImportActionId;
            GetCustomProperties(swModel, cadAssembly, string.Empty, isTopLevel);

            return cadAssembly;
        }

        /// <summary>
        /// Names instanceToAdd after the component, places it relative to its parent, copies custom
        /// properties and adds it to parentCadAssembly. Returns without adding anything when the
        /// component has no model document.
        /// </summary>
        private static void AddCadAssemblyToInstance(ICadInstance instanceToAdd, ICadAssembly parentCadAssembly,
                                                     IComponent2 swComponent, IMathTransform swParentTransform, bool isTopLevel)
        {
            var swModel = swComponent.GetModelDoc2() as IModelDoc2;
            if (swModel == null)
            {
                return;
            }
            SetEntityName(instanceToAdd, GetSolidworksComponentName(swComponent));
            // A missing parent transform is replaced by an identity transform: identity rotation
            // in the first nine values, zero translation, scale 1 and three unused values.
            if (swParentTransform == null)
            {
                swParentTransform = SWTranslator.SolidWorksApp.GetMathUtility().CreateTransform(new[]
                    {
                        1.0, 0.0, 0.0, 
                        0.0, 1.0, 0.0,
                        0.0, 0.0, 1.0,
                        0.0, 0.0, 0.0,
                        1.0, 0.0, 0.0,0.0
                    }) as IMathTransform;
            }
            Matrix4x4 transform = GetTransform(swComponent, swParentTransform);
            instanceToAdd.SetTransform(transform);
            instanceToAdd.ActionId = SWTranslator.ImportActionId;

            // Properties come from the active configuration for the root component, and from the
            // referenced configuration otherwise.
            GetCustomProperties(swModel, instanceToAdd, swComponent.IsRoot() ? SWTranslator.ActiveDocument.ConfigurationManager.ActiveConfiguration.Name : swComponent.ReferencedConfiguration, isTopLevel);
            parentCadAssembly.AddInstance(instanceToAdd);
        }

        /// <summary>
        /// Builds the CAD part for a top-level part document. The instance is named after the
        /// active document's file name, which is the name GetCrumbPath looks up to find the
        /// top-level instance. isTopLevel sends configuration and scope choices down their
        /// top-level branches.
        /// </summary>
        private static ICadPart CreateTopLevelPart(IComponent2 swRootComp, ICadAssembly rootAssembly)
        {
            string instanceKey; bool hasAssemblyFeatures;
            instanceKey = GetComponentCadInstanceKey(swRootComp, out hasAssemblyFeatures);
            bool isNew;
            return FindOrCreateCadPartAndInstance(rootAssembly, null,
                                                  Path.GetFileNameWithoutExtension(SWTranslator.ActiveDocument.GetPathName()),
                                                  new Matrix4x4(), SWTranslator.ActiveDocument, instanceKey, true, swRootComp, out isNew);
        }

        /// <summary>
        /// Walks a component's feature tree as a non-pattern, non-top-level chain, so its reference
        /// geometry lands on currentComponent and its child components under cadAssembly. Nothing
        /// happens when currentComponent is null, so callers can pass a failed lookup straight in.
        /// </summary>
        private static void TraverseComponentFeatures(IComponent2 swComponent, ICadAssembly cadAssembly,
                                                      IMathTransform swParentTransform, ICadDagComponent currentComponent)
        {
            if (currentComponent == null)
            {
                return;
            }
            var component2Feature = swComponent.FirstFeature();
            if (component2Feature != null)
            {
                TraverseFeatures(component2Feature, cadAssembly, false, false,
                                 swParentTransform, currentComponent, false, swComponent);
            }
        }

        /// <summary>
        /// Numbers every face of swBody from nextId upwards and returns their previous names keyed
        /// by the new ids; faces without a name are numbered but not entered. nextId is left one
        /// past the last number used.
        /// </summary>
        private static IDictionary<int, string> SetFaceIdAndNames(IBody2 swBody, IPartDoc componentPart, ref int nextId)
        {
            var faceToNameMap = new Dictionary<int, string>();
            var faces = (object[])swBody.GetFaces();

            if (faces == null)
            {
                return faceToNameMap;
            }

            foreach (IFace2 face in faces)
            {
                SetFaceIdAndName(face, componentPart, ref nextId, faceToNameMap);
            }

            return faceToNameMap;
        }

        /// <summary>
        /// Gives a face the next id and renames it to that id as text, first saving any existing
        /// name under the id and deleting it. With nextId 3, a face named TopFace gets id 3, the
        /// map gains 3 -&gt; TopFace, the face is renamed "3", and nextId becomes 4. The invariant
        /// culture keeps the digits plain, so int.TryParse and GetFaceId can read them back.
        /// </summary>
        private static void SetFaceIdAndName(IFace2 face, IPartDoc componentPart, ref int nextId, IDictionary<int, string> faceToNameMap)
        {
            face.SetFaceId(nextId++);
            var faceName = componentPart.GetEntityName(face);
            if (!string.IsNullOrEmpty(faceName))
            {
                faceToNameMap.Add(face.GetFaceId(), faceName);
                componentPart.DeleteEntityName(face);
            }
            // We set face ids as names so we can map them to tessellation.
            componentPart.SetEntityName(face, face.GetFaceId().ToString(CultureInfo.InvariantCulture));
        }

        //Note: We use nextId parameter here to assign unique names to faces without entity names.
        private static void ProcessFeatureColor(IBody2 swBody, IDictionary<int, double[]> faceIdToColorMap, IPartDoc componentPart, ref int nextId,
                                                IDictionary<int, string> faceToNameMap)
        {
            ///<remarks>
            /// For some unintuitive reason, we should call the GetBodies method for the IPartDoc and not the IComponent2 interfaces.
            /// This gives us all bodies and not just the top level ones.
            /// We then call the GetFeatures method to find out the number of features this body or surface has.
            /// Finally we call the GetFaces method to find out the faces which correspond to that feature.
            /// We then set face id as a part doc object attribute because they're supposed to always be unique and
            /// not like component doc object face ids which can be same between the same part being instanced multiple times
            /// within the same assembly.
            /// </remarks>

            object[] bodyFeatures = (object[])swBody.GetFeatures();

            // A body without features leaves the color map untouched.
            if (bodyFeatures == null)
            {
                return;
            }

            // We do it in two passes (first one here) so that showing features takes precedence.
            foreach (IFeature bodyFeature in bodyFeatures)
            {
                // Features with no color of their own, or only the all -1 placeholder, are
                // skipped.
                double[] color = GetFeatureColor(bodyFeature);
                if (color == null) continue;

                object[] bodyFaces = (object[])bodyFeature.GetFaces();
                if (bodyFaces == null)
                {
                    return;
                }

                foreach (IFace2 bodyFace in bodyFaces)
                {
                    int faceId;

                    // Faces that SetFaceIdAndNames already renamed to a number reuse that number.
                    // Any face that was not renamed is numbered now, so every colored face ends
                    // with a parseable id.
                    if (!int.TryParse(componentPart.GetEntityName(bodyFace), out faceId))
                    {
                        SetFaceIdAndName(bodyFace, componentPart, ref nextId, faceToNameMap);
                        faceId = GetFaceId(componentPart, bodyFace);
                    }

                    // A face shared by several colored features takes the color of the last
                    // feature visited.
                    if (faceIdToColorMap.ContainsKey(faceId))
                    {
                        faceIdToColorMap[faceId] = color;
                    }
                    else
                    {
                        faceIdToColorMap.Add(faceId, color);
                    }
                }
            }
        }

        /**<remarks>We use second pass here to not overwrite color changes done in previous one.</remarks>**/
        private static void ProcessFaceColor(IBody2 swBody, IDictionary<int, double[]> faceIdToColorMap)
        {
            // Runs after ProcessFeatureColor, so a face with its own color replaces any feature
            // color already stored for its id. It reads the id set on the face by SetFaceIdAndName
            // rather than parsing the name.
            object[] faces = (object[])swBody.GetFaces();
            if (faces == null)
            {
                return;
            }

            foreach (IFace2 face in faces)
            {
                int faceId = face.GetFaceId();
                var color = GetFaceColor(face);

                if (color == null) continue;

                if (faceIdToColorMap.ContainsKey(faceId))
                {
                    faceIdToColorMap[faceId] = color;
                }
                else
                {
                    faceIdToColorMap.Add(faceId, color);
                }
            }
        }

        /// <summary>
        /// Paints the faces of one feature in the temporary part. The face's entry in
        /// faceIdToColorMap comes first, then the body color, then the document color; a face
        /// covered by none of these keeps whatever color it had.
        /// </summary>
        private static void CopyColors(IPartDoc swTempPart, IFeature swBodyFeature, IDictionary<int, double[]> faceIdToColorMap,
                                                 double[] bodyColor, double[] partDocColor)
        {
            object[] tempPartFaces = (object[])swBodyFeature.GetFaces();

            if (tempPartFaces == null)
            {
                return;
            }

            foreach (IFace2 face in tempPartFaces)
            {
                int faceId = GetFaceId(swTempPart, face);

                if (faceIdToColorMap.ContainsKey(faceId))
                {
                    face.MaterialPropertyValues = faceIdToColorMap[faceId];
                }
                else if (bodyColor != null)
                {
                    face.MaterialPropertyValues = bodyColor;
                }
                else if (partDocColor != null)
                {
                    face.MaterialPropertyValues = partDocColor;
                }
            }
        }

        /// <summary>
        /// Returns the document's material property values, or null when there are none or every
        /// value is within Epsilon of -1, which is treated as unset. An array of all -1 gives null;
        /// [0.5, 0.5, 0.5, ...] is returned as is.
        /// </summary>
        private static double[] GetDocumentColor(IModelDoc2 swDoc)
        {

            var color = (double[])swDoc.MaterialPropertyValues; // Might be null.

            return color != null && !color.All(v => Math.Abs(v - (-1)) < Epsilon) ? color : null;
        }

        /// <summary>
        /// Applies the same all -1 rule to a body's color.
        /// </summary>
        private static double[] GetBodyColor(IBody2 swBody)
        {
            var color = (double[])swBody.MaterialPropertyValues2; // Might be null.

            return color != null && !color.All(v => Math.Abs(v - (-1)) < Epsilon) ? color : null;
        }

        /// <summary>
        /// Applies the same all -1 rule to a feature's color in the current configuration.
        /// </summary>
        private static double[] GetFeatureColor(IFeature swFeature)
        {
            var color = (double[])swFeature.GetMaterialPropertyValues2(
                (int)swInConfigurationOpts_e.swThisConfiguration, null); // Might be null.

            return color != null && !color.All(v => Math.Abs(v - (-1)) < Epsilon) ? color : null;
        }

        /// <summary>
        /// Applies the same all -1 rule to a face's own color.
        /// </summary>
        private static double[] GetFaceColor(IFace2 swFace)
        {
            double[] color = (double[])swFace.MaterialPropertyValues; // Might be null.

            return color != null && !color.All(v => Math.Abs(v - (-1)) < Epsilon) ? color : null;
        }

        /// <summary>
        /// Restores the names SetFaceIdAndNames saved. Every face's numeric name is deleted, and
        /// faces with a saved entry get their old name back. When no face had a name, the method
        /// returns at once and the faces keep their numeric names.
        /// </summary>
        private static void ResetFaceNames(IDictionary<int, string> faceIdToNameMap, IBody2 swBody, IPartDoc swPart)
        {
            if (faceIdToNameMap.Count == 0)
            {
                return;
            }

            var faces = (object[])swBody.GetFaces();
            if (faces == null)
            {
                return;
            }
            foreach (IFace2 face in faces)
            {
                swPart.DeleteEntityName(face);
                var faceId = face.GetFaceId();
                if (faceIdToNameMap.ContainsKey(faceId))
                {
                    swPart.SetEntityName(face, faceIdToNameMap[faceId]);
                }
            }
        }

        /// <summary>
        /// A non-zero face id is returned as is. Zero counts as unset, and the id is then parsed
        /// from the face's entity name, which throws when that name is missing or not an integer.
        /// </summary>
        internal static int GetFaceId(IPartDoc swPart, IFace2 swFace)
        {
            var faceId = swFace.GetFaceId();
            if (faceId != 0)
            {
                return faceId;
            }
            return Int32.Parse(swPart.GetEntityName(swFace));
        }

        /// <summary>
        /// For each body this numbers the faces, gathers document, body, feature and face colors,
        /// copies the body into tempswPart as features, paints those features' faces, and restores
        /// the original face names. Names are restored only after the copy, so the copy is made
        /// while the faces still carry numeric names. nextId restarts at 1 for every body, so face
        /// ids are unique only within one body.
        /// </summary>
        private static void ProcessBodyAndCopyColor(IPartDoc tempswPart, IPartDoc componentPart, object[] bodiesToBeProcessed, bool isSolidBody)
        {
            foreach (IBody2 body in bodiesToBeProcessed)
            {
                var nextId = 1;

                IDictionary<int, string> faceIdToNameMap = SetFaceIdAndNames(body, componentPart, ref nextId);

                // Do the below in a specific order
                var docColor = GetDocumentColor(componentPart as IModelDoc2);
                var bodyColor = GetBodyColor(body);
                var faceIdToColorMap = new Dictionary<int, double[]>();

                ProcessFeatureColor(body, faceIdToColorMap, componentPart, ref nextId, faceIdToNameMap);

                ProcessFaceColor(body, faceIdToColorMap);

                // A failure to create the features is logged and no colors are copied, but the
                // names are still restored below.
                var swTempPartFeatures = SWTranslator.CreateFeaturesFromBody(tempswPart, body, isSolidBody);
                if (swTempPartFeatures == null || swTempPartFeatures.Count() == 0)
                {
                    SWTranslator.logger.Log(LogLevel.Error, "An error occurred while creating temporary part.");
                }
                else
                {
                    foreach (IFeature swBodyFeature in swTempPartFeatures)
                    {
                        CopyColors(tempswPart, swBodyFeature, faceIdToColorMap, bodyColor, docColor);
                    }
                }

                ResetFaceNames(faceIdToNameMap, body, componentPart);
            }
        }

        /// <summary>
        /// Creates a temporary part document holding copies of the component's bodies with their
        /// colors carried over, or returns null when the temporary part cannot be created.
        /// </summary>
        private static IPartDoc CreateTemporarySwPart(IComponent2 swComponent)
        {
            var swTempPart = SWTranslator.CreateTemporaryPart();

            if (swTempPart == null)
            {
                return null;
            }

            // The temporary part is recorded in SWTranslator.OpenedPartDocs.
            SWTranslator.OpenedPartDocs.Add(swTempPart);

            var componentPart = swComponent.GetModelDoc2() as IPartDoc;
            object vBodies;

            // The first call asks for solid bodies and passes isSolidBody true; the second asks
            // for sheet bodies and passes false. The flags follow the body type requested,
            // whatever the variable names say.
            var surfaceBodies = (object[])swComponent.GetBodies3((int)swBodyType_e.swSolidBody, out vBodies);
            if (surfaceBodies != null)
            {
                ProcessBodyAndCopyColor(swTempPart, componentPart, surfaceBodies, isSolidBody: true);
            }

            var solidBodies = (object[])swComponent.GetBodies3((int)swBodyType_e.swSheetBody, out vBodies);
            if (solidBodies != null)
            {
                ProcessBodyAndCopyColor(swTempPart, componentPart, solidBodies, isSolidBody: false);
            }

            return swTempPart;
        }

        /// <summary>
        /// Only strings are localized; other values pass through unchanged.
        /// </summary>
        private static object LocalizeObject(object value)
        {
            if (value is string)
            {
                value = CoreSWAnnotationsVizDataExtracter.LocalizeText(value as string);
            }
            return value;
        }

        /// <summary>
        /// Adds a custom property to cadDagEntity when its type is one of the six listed;
        /// properties of any other type are dropped without a message.
        /// </summary>
        private static void AddImportedAttribute(string propName, object propType, object propValue, ICadDagBase cadDagEntity)
        {
            switch ((swCustomInfoType_e)propType)
            {
                case swCustomInfoType_e.swCustomInfoUnknown:
                case swCustomInfoType_e.swCustomInfoNumber:
                case swCustomInfoType_e.swCustomInfoDouble:
                case swCustomInfoType_e.swCustomInfoYesOrNo:
                case swCustomInfoType_e.swCustomInfoText:
                case swCustomInfoType_e.swCustomInfoDate:
                    cadDagEntity.AddImportedAttributeValue(propName, LocalizeObject(propValue));
                    break;
            }
        }

        /// <summary>
        /// Adds one attribute, skipping null values and empty strings. On a GDT annotation that
        /// already holds a value under this name, the new value is appended as "previous; new", so
        /// "A" then "B" gives "A; B"; a new DataTable is dropped in that case. Otherwise a
        /// DataTable is stored as is and any other value as its ToString text.
        /// </summary>
        internal static void AddImportedAttribute(ICadEntity cadEntity, string attributeName, object attributeValue)
        {
            if (attributeValue == null || attributeValue is string && string.IsNullOrEmpty((string)attributeValue))
            {
                return;
            }
            attributeValue = LocalizeObject(attributeValue);
            // Only GDT annotations merge repeated values; other entities go straight to
            // AddImportedAttributeValue.
            if (cadEntity is ICadGdtAnnotation)
            {
                var id = new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, attributeName, true);
                var prevValue = cadEntity.GetImportedAttributeValue(id);
                if (prevValue != null)
                {
                    if (attributeValue is DataTable)
                    {
                        return;
                    }
                    attributeValue = string.Format(CultureInfo.CurrentCulture, "{0}; {1}", prevValue, attributeValue);
                    cadEntity.AddImportedAttributeValue(attributeName, attributeValue);
                    return;
                }
            }
            cadEntity.AddImportedAttributeValue(attributeName, attributeValue is DataTable ? attributeValue : attributeValue.ToString());
        }

        /// <summary>
        /// Copies the configuration's custom properties onto cadComponent, or onto the entity an
        /// instance references. With ImportAttributesScope set to Exclude nothing is copied; with
        /// Require, only top-level calls copy. Only a call with an empty configuration name on a
        /// non-instance also adds the summary, configuration, file and date attributes.
        /// </summary>
        private static void GetCustomProperties(IModelDoc2 swCompDoc, ICadDagBase cadComponent, string configurationName, bool isTopLevel)
        {
            if (importOptions.ImportAttributesScope == EScope.Exclude
                || importOptions.ImportAttributesScope == EScope.Require && !isTopLevel)
            {
                return;
            }

            // No manager for this configuration name means no attributes at all, including the
            // summary ones below.
            var configSpecificCustomMgr = swCompDoc.Extension.CustomPropertyManager[configurationName];
            if (configSpecificCustomMgr == null)
            {
                return;
            }

            var customPropertyNames = configSpecificCustomMgr.GetNames() as string[];

            if (customPropertyNames != null)
            {
                foreach (var customPropertyName in customPropertyNames)
                {
                    string resolvedStringValue;
                    string value;
                    configSpecificCustomMgr.Get4(customPropertyName, true, out resolvedStringValue, out value);
                    // Instances pass their properties to the referenced part or assembly, so every
                    // instance of a part writes to the same entity.
                    AddImportedAttribute(customPropertyName, configSpecificCustomMgr.GetType2(customPropertyName), value, (cadComponent as ICadInstance)?.ReferencedEntity ?? cadComponent);
                }
            }

            // Only the assembly and weldment creators pass an empty configuration name, so only
            // they reach the summary and document attributes.
            if (!(string.IsNullOrEmpty(configurationName)) || cadComponent is ICadInstance)
                return;
            // Summary Info
            AddImportedAttribute(cadComponent, "SW-Title", swCompDoc.SummaryInfo[(int)swSummInfoField_e.swSumInfoTitle]);
            AddImportedAttribute(cadComponent, "SW-Author", swCompDoc.SummaryInfo[(int)swSummInfoField_e.swSumInfoAuthor]);
            AddImportedAttribute(cadComponent, "SW-Comments", swCompDoc.SummaryInfo[(int)swSummInfoField_e.swSumInfoComment]);
            AddImportedAttribute(cadComponent, "SW-Keywords", swCompDoc.SummaryInfo[(int)swSummInfoField_e.swSumInfoKeywords]);
            AddImportedAttribute(cadComponent, "SW-Last Saved By", swCompDoc.SummaryInfo[(int)swSummInfoField_e.swSumInfoSavedBy]);
            AddImportedAttribute(cadComponent, "SW-Last Saved Date", swCompDoc.SummaryInfo[(int)swSummInfoField_e.swSumInfoSaveDate2]);
            AddImportedAttribute(cadComponent, "SW-Created Date", swCompDoc.SummaryInfo[(int)swSummInfoField_e.swSumInfoCreateDate2]);
            AddImportedAttribute(cadComponent, "SW-Subject", swCompDoc.SummaryInfo[(int)swSummInfoField_e.swSumInfoSubject]);

            // Document Properties

            var activeConfiguration = swCompDoc.ConfigurationManager.ActiveConfiguration;
            AddImportedAttribute(cadComponent, "SW-Configuration Name", activeConfiguration.Name);

            // Properties specific to swCompDoc.

            AddImportedAttribute(cadComponent, "SW-File Name", Path.GetFileNameWithoutExtension(swCompDoc.GetPathName()));
            AddImportedAttribute(cadComponent, "SW-Folder Name", Path.GetDirectoryName(swCompDoc.GetPathName()) + Path.DirectorySeparatorChar);
            // The date attributes record the import day in the current culture's long and short
            // date formats, not a date stored in the file.
            AddImportedAttribute(cadComponent, "SW-Long Date", DateTime.Now.Date.ToLongDateString());
            AddImportedAttribute(cadComponent, "SW-Short Date", DateTime.Now.Date.ToShortDateString());
        }

        /// <summary>
        /// Adds swComponent and then, depth first, all its descendants to the collection, so the
        /// given component comes first.
        /// </summary>
        private static void GetAllComponents(IComponent2 swComponent, ICollection<IComponent2> swChildComponents)
        {
            swChildComponents.Add(swComponent);
            object[] vChildComp = (object[])swComponent.GetChildren();
            if (vChildComp == null)
            {
                return;
            }
            foreach (object child in vChildComp)
            {
                GetAllComponents((IComponent2)child, swChildComponents);
            }
        }

        /// <summary>
        /// Decides whether a component's bodies differ from its document's in a way that needs a
        /// temporary part, and collects the names of the marking bodies. No model document gives
        /// false. When the component reports no solid or sheet bodies, a part whose document has
        /// any body gives true with no names, and an assembly gives true when any child does.
        /// Otherwise each entry of the first call's body-information array equal to swSolidBody's
        /// integer value marks its body and adds that body's name.
        /// </summary>
        private static bool ComponentHasAssemblyFeatures(IComponent2 swComponent, out List<string> userBodyNames)
        {
            userBodyNames = new List<string>();
            if (swComponent.GetModelDoc2() is IModelDoc2)
            {
                object vSurfaceBody;
                object vSolidBodies;
                var surfaceBodies = (object[])swComponent.GetBodies3((int)swBodyType_e.swSolidBody, out vSurfaceBody);
                var solidBodies = (object[])swComponent.GetBodies3((int)swBodyType_e.swSheetBody, out vSolidBodies);
                if (surfaceBodies == null && solidBodies == null)
                {
                    var swComponent2Doc = swComponent.GetModelDoc2() as IPartDoc;

                    if (swComponent2Doc != null)
                    {
                        var allBodies = swComponent2Doc.GetBodies2((int)swBodyType_e.swAllBodies, true);
                        if (allBodies != null && ((object[])allBodies).Length > 0)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        // For an assembly component, the children are checked recursively and
                        // their marked body names gathered.
                        var children = (object[])swComponent.GetChildren();
                        if (children != null)
                        {
                            var anyChildHasAssemblyFeatures = false;
                            foreach (var child in children)
                            {
                                List<string> childBodyNames;
                                if (ComponentHasAssemblyFeatures((IComponent2)child, out childBodyNames))
                                {
                                    userBodyNames.AddRange(childBodyNames);
                                    anyChildHasAssemblyFeatures = true;
                                }
                            }

                            return anyChildHasAssemblyFeatures;
                        }

                        return false;
                    }
                }

                var surfaceIds = (int[])vSurfaceBody;
                if (surfaceIds != null)
                {
                    var componentHasAssemblyFeatures = false;
                    for (int i = 0; i < surfaceIds.Length; ++i)
                    {
                        if (surfaceIds[i] == (int)swBodyType_e.swSolidBody)
                        {
                            componentHasAssemblyFeatures = true;
                            userBodyNames.Add(((IBody2)surfaceBodies[i]).Name);
                        }
                    }
                    return componentHasAssemblyFeatures;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds or creates the CAD assembly for an assembly component and makes sure an instance
        /// exists for its key; the configuration is shown before anything is read. A new assembly
        /// gets a fresh instance, a key entry and its annotations and views, and isNew is true. An
        /// existing one reuses the instance registered for the key or, for a new occurrence, gets a
        /// new instance under parentAssembly. When no assembly can be created, the assembly and
        /// instance outputs stay null and isNew is false.
        /// </summary>
        private static void FindOrCreateCadAssemblyAndInstance(IComponent2 swComponent, ICadAssembly parentAssembly, IMathTransform swParentTransform,
            out ICadAssembly cadAssembly, out ICadInstance cadAssemblyInstance, out string instanceKey, out string dagCompKey, bool isTopLevel, out bool isNew)
        {
            string configurationName; bool hasAssemblyFeatures;
            instanceKey = GetAssemblyCadInstanceKey(swComponent, out configurationName, out dagCompKey, out hasAssemblyFeatures);

            var swModel = swComponent.GetModelDoc2() as IModelDoc2;
            swModel.ShowConfiguration2(configurationName);

            // Looked up by dagCompKey, so a configuration with a different assembly-feature body
            // suffix builds its own CAD assembly.
            cadAssembly = GetCadDagComponent(swModel, dagCompKey) as ICadAssembly;

            cadAssemblyInstance = null;
            isNew = false;
            if (cadAssembly == null)
            {
                cadAssembly = CreateCadAssembly(swComponent, isTopLevel);

                if (cadAssembly == null)
                {
                    return;
                }

                // The root assembly becomes the target of the 3D annotation views.
                if (swComponent.IsRoot())
                {
                    AnnotationDataImporter.cadDagComponentForView3D = cadAssembly;
                }

                isNew = true;
                cadAssemblyInstance = cadDocument.GetProduct().CreateCadInstance();
                cadAssemblyInstance.ReferencedEntity = cadAssembly;
                AddCadAssemblyToInstance(cadAssemblyInstance, parentAssembly, swComponent, swParentTransform, isTopLevel);

                ICadInstance instance;
                if (!instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out instance))
                {
                    instanceKeyToCadInstanceMap.Add(instanceKey, cadAssemblyInstance);
                }
                else if (instance.Id != cadAssemblyInstance.Id)
                {
                    SWTranslator.logger.LogDebug("instanceKeyToCadInstanceMap already has {key} assigned to {id} and not {other}.", instanceKey, instance.Id, cadAssemblyInstance.Id);
                }

                // For a non-root component, the crumb path exists only once its instance is in
                // instanceKeyToCadInstanceMap, so this lookup runs after the map update.
                var swComponentCrumbPath = GetCrumbPath(swComponent, null);
                if (swComponentCrumbPath != null)
                {
                    AnnotationDataImporter.GetAssemblyAnnotationsAndViews(swModel, cadAssembly, configurationName, importOptions, isTopLevel, swComponentCrumbPath);
                }
                else
                {
                    SWTranslator.logger.LogError("Views could not be imported for {name2} ({configurationName}) since an error occurred when retrieving crumb path.", swComponent.Name2, configurationName);
                }
            }
            else
            {
                // A known occurrence reuses its instance and adds nothing; an existing assembly
                // seen in a new occurrence gets a new instance under this parent.
                instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out cadAssemblyInstance);
                if (cadAssemblyInstance == null)
                {
                    cadAssemblyInstance = cadDocument.GetProduct().CreateCadInstance();
                    cadAssemblyInstance.ReferencedEntity = cadAssembly;
                    AddCadAssemblyToInstance(cadAssemblyInstance, parentAssembly, swComponent, swParentTransform, isTopLevel);

                    ICadInstance instance;
                    if (!instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out instance))
                    {
                        instanceKeyToCadInstanceMap.Add(instanceKey, cadAssemblyInstance);
                    }
                    else if (instance != null && instance.Id != cadAssemblyInstance.Id)
                    {
                        SWTranslator.logger.LogDebug("instanceKeyToCadInstanceMap already has {key} assigned to {id} and not {otherId}", instanceKey, instance.Id, cadAssemblyInstance.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches a component feature. Suppressed components and features without a component
        /// are skipped, assemblies go to HandleAssemblyComponent, parts go to HandlePartComponent,
        /// and components whose model is neither are ignored.
        /// </summary>
        private static void HandleComponentFeature(IFeature swFeature, ICadAssembly parentAssembly, IMathTransform swParentTransform)
        {
            var component2 = swFeature.GetSpecificFeature2() as IComponent2;
            if (component2 == null || component2.IsSuppressed())
            {
                return;
            }

            var component2Model = component2.GetModelDoc2() as IModelDoc2;
            var component2Assembly = component2Model as IAssemblyDoc;
            if (component2Assembly != null)
            {
                HandleAssemblyComponent(component2Assembly, component2, parentAssembly, swParentTransform);
            }
            else
            {
                var component2Part = component2Model as IPartDoc;
                if (component2Part != null)
                {
                    HandlePartComponent(component2Part, parentAssembly, swParentTransform, swFeature, component2);
                }
            }
        }

        /// <summary>
        /// Produces the CAD component for a part occurrence. Weldments go to HandleWeldmentPart. An
        /// occurrence whose key is already registered returns the part its instance references,
        /// with no further work. Components with assembly features are first copied into a
        /// temporary part. Only a newly created part has its component features and display states
        /// processed.
        /// </summary>
        internal static ICadDagComponent HandlePartComponent(IPartDoc swPart, ICadAssembly parentAssembly,
            IMathTransform swParentTransform, IFeature swFeature, IComponent2 swComponent)
        {
            if (swPart.IsWeldment())
            {
                ICadAssembly weldmentAssy;
                if (HandleWeldmentPart(swPart, parentAssembly, swParentTransform, swFeature, swComponent, false, out weldmentAssy))
                {
                    // HandleWeldmentPart returns true only when the weldment had assembly
                    // features, and only then is the parent recorded as non-shared.
                    if (!nonSharedAssemblies.ContainsKey(parentAssembly.Id))
                    {
                        nonSharedAssemblies.Add(parentAssembly.Id, parentAssembly);
                    }
                }
                return weldmentAssy;
            }

            IModelDoc2 swTempPart = null;
            var instanceKey = GetPartCadInstanceKey(swComponent, out bool hasAssemblyFeatures);
            ICadInstance cadInstance;
            bool isNew = false;

            if (instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out cadInstance))
            {
                return cadInstance.ReferencedPart;
            }

            if (hasAssemblyFeatures)
            {
                // Create a temp part so that we can export and explode the temporary part without affecting the main
                // assembly.
                try
                {
                    // Part windows are hidden while the temporary part is built, and shown again
                    // in the finally block, which also runs on the early return below.
                    SWTranslator.SolidWorksApp.DocumentVisible(false, (int)swDocTemplateTypes_e.swDocPART);

                    swTempPart = CreateTemporarySwPart(swComponent) as IModelDoc2;
                    if (!nonSharedAssemblies.ContainsKey(parentAssembly.Id))
                    {
                        nonSharedAssemblies.Add(parentAssembly.Id, parentAssembly);
                    }

                    if (swTempPart == null)
                    {
                        return null;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("An error occurred importing component bodies for " + swComponent.Name2 + " : " + e.Message);
                }
                finally
                {
                    SWTranslator.SolidWorksApp.DocumentVisible(true, (int)swDocTemplateTypes_e.swDocPART);
                }
            }

            var cadPart = FindOrCreateCadPartAndInstance(parentAssembly, swTempPart, GetSolidworksComponentName(swComponent),
                                                    GetTransform(swComponent, swParentTransform),
                                                    swPart as IModelDoc2, instanceKey, false, swComponent, out isNew);

            if (cadPart == null)
            {
                return null;
            }

            if (isNew)
            {
                TraverseComponentFeatures(swComponent, parentAssembly, swParentTransform, cadPart);
                ProcessDisplayStates(swComponent, false, cadPart);
            }

            return cadPart;
        }

        /// <summary>
        /// Returns the existing CAD assembly for a known occurrence without traversing it again. A
        /// new one is collapsed, and its features are traversed with the component's own transform
        /// as the parent transform, so children are placed relative to it. If it then has
        /// instances, it is registered and its exploded view and display states are processed;
        /// otherwise it is removed with its instance. An assembly that was exploded before is
        /// exploded again at the end.
        /// </summary>
        internal static ICadAssembly HandleAssemblyComponent(IAssemblyDoc swAssembly, IComponent2 swComponent,
            ICadAssembly parentAssembly, IMathTransform swParentTransform)
        {
            ICadAssembly cadAssembly;
            ICadInstance cadAssemblyInstance;
            string instanceKey, dagKey;
            bool isNew;

            FindOrCreateCadAssemblyAndInstance(swComponent, parentAssembly, swParentTransform,
                out cadAssembly, out cadAssemblyInstance, out instanceKey, out dagKey, false, out isNew);

            if (!isNew)
            {
                return cadAssembly;
            }

            bool wasExploded = CollapseAssembly((IModelDoc2)swAssembly);
            TraverseComponentFeatures(swComponent, cadAssembly, swComponent.Transform2, cadAssembly);

            if (cadAssembly.InstanceCount > 0)
            {
                AddItemToModelDocToCadDagComponentMap(swAssembly as IModelDoc2, dagKey, cadAssembly);
                ProcessExplodeView(swComponent, false, cadAssembly);
                ProcessDisplayStates(swComponent, false, cadAssembly);
            }
            else
            {
                // This could only happen if all the children of the component were suppressed.
                parentAssembly.RemoveInstance(cadAssemblyInstance);
                RemoveCadAssemblyAndInstanceFromDocument(cadAssembly, cadAssemblyInstance, instanceKey);
            }

            // ProcessExplodeView ends by collapsing the assembly, so restoring the explode state
            // must come after it.
            if (wasExploded)
            {
                ExplodeAssembly((IModelDoc2)swAssembly);
            }

            return cadAssembly;
        }

        /// <summary>
        /// There is a bug with Solidworks where Derived assembly parts inserted via configuration do not 
        /// show up in GetFeatureManager on the derived assembly root component. So we have to handle it manually.
        /// </summary>
        public static void RepairIncompleteDag(IComponent2 component)
        {
            if (component != null && !component.IsSuppressed())
            {
                var instanceKey = GetComponentCadInstanceKey(component, out bool hasAssemblyFeatures);
                ICadInstance instanceForInstanceKey;

                // An occurrence without a registered instance cannot be repaired from itself, so
                // the walk moves up and repairs from its parent; a null parent ends the climb at
                // the check at the top.
                if (!instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out instanceForInstanceKey))
                {
                    SWTranslator.logger.Log(LogLevel.Debug, "instanceKey not found during DAG construction -- attempting to repair DAG tree");
                    RepairIncompleteDag(component.GetParent());
                    return;
                }

                // The registered instance's referenced assembly becomes the parent for the
                // children handled now.
                var cadAssembly = instanceForInstanceKey?.ReferencedEntity as ICadAssembly;

                var children = (object[])component.GetChildren();
                int numberOfChildComponents = children?.Count() ?? 0;

                for (int j = 0; j < numberOfChildComponents; j++)
                {
                    var childComponent = children[j] as IComponent2;

                    if (childComponent != null)
                    {
                        var childModel = (IModelDoc2)childComponent.GetModelDoc2();

                        if (childModel is IAssemblyDoc childComponentAssembly)
                        {
                            // Both handlers return early for occurrences whose key is already
                            // registered, so children that were imported normally are not
                            // duplicated.
                            HandleAssemblyComponent(childComponentAssembly, childComponent, cadAssembly, component.Transform2);
                        }
                        else if (childModel is IPartDoc childEntity)
                        {
                            HandlePartComponent(childEntity, cadAssembly, component.Transform2, null, childComponent);
                        }

                        // Each child is then checked in turn, so missing occurrences further down
                        // are repaired too. If Bolt-1 under Sub-1 is missing, the call climbs to
                        // Sub-1, handles all of Sub-1's children including Bolt-1, then visits
                        // each child.
                        RepairIncompleteDag(childComponent);
                    }
                }
            }
        }

        /// <summary>
        /// Reads five numeric user-preference toggles of the active document and turns on one
        /// visibility bit for each toggle that is set. Bits are never turned off here, so a bit set
        /// by an earlier call stays set.
        /// </summary>
        private static void CheckReferenceGeometryVisibilityIn3DView()
        {
            var preferences = SWTranslator.ActiveDocument.Extension;
            if (preferences.GetUserPreferenceToggle(4, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified))
            {
                referenceGeometryVisibilityState |= VisibilityState.Axis;
            }
            if (preferences.GetUserPreferenceToggle(195, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified))
            {
                referenceGeometryVisibilityState |= VisibilityState.Curve;
            }
            if (preferences.GetUserPreferenceToggle(5, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified))
            {
                referenceGeometryVisibilityState |= VisibilityState.Plane;
            }
            if (preferences.GetUserPreferenceToggle(219, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified))
            {
                referenceGeometryVisibilityState |= VisibilityState.Point;
            }
            if (preferences.GetUserPreferenceToggle(13, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified))
            {
                referenceGeometryVisibilityState |= VisibilityState.Csys;
            }
        }

        /// <summary>
        /// Adds a reference geometry's fingerprint, bound to the component's occurrence, to the
        /// views of the component and of each assembly along its crumb path. Nothing is added when
        /// the feature is not visible or the geometry's kind bit is off; a null feature skips the
        /// visibility test.
        /// </summary>
        private static void AddReferenceGeometryToComponentViews(IFeature swFeature, IComponent2 swComponent,
            ICadDagComponent cadComponent, ICadSupplementalGeometry referenceGeometry, VisibilityState visibilityToCheck)
        {
            if (swFeature != null && swFeature.Visible != (int)swFeatureVisibility_e.swFeatureVisible_Yes)
            {
                return;
            }
            if ((referenceGeometryVisibilityState & visibilityToCheck) == VisibilityState.None)
            {
                return;
            }
            var swComponentCrumbPath = GetCrumbPath(swComponent, null);
            if (swComponentCrumbPath == null)
            {
                SWTranslator.logger.LogError(
                    "{PublishedName} could not be added to views  since an error occurred when retrieving crumb path.",
                    referenceGeometry.PublishedName);
                return;
            }

            GetReferenceGeometryBBox(swFeature);
            var temporaryFingerprint = ((TemporarySupplementalGeometryFingerprint)referenceGeometry.TemporaryFingerprint).WithSpecifiedOccurrence(swComponentCrumbPath);
            foreach (var view in cadComponent.Views)
            {
                view.AddEntityToShow(temporaryFingerprint);
            }

            // The crumb path holds the root assembly id and then pairs of instance id and entity
            // id, so odd positions are instance ids: for depth 7 the loop reads positions 1, 3 and
            // 5. The component's own assembly is skipped because its views were filled above.
            for (var i = 1; i < swComponentCrumbPath.Depth; i += 2)
            {
                var id = swComponentCrumbPath[i];
                var instance = cadDocument.GetProduct().InstanceById(id);
                var referencedAssembly = instance?.ReferencedAssembly as ICadDagComponent;
                if (referencedAssembly == null || referencedAssembly.Id == cadComponent.Id)
                {
                    continue;
                }

                foreach (var view in referencedAssembly.Views)
                {
                    view.AddEntityToShow(temporaryFingerprint);
                }
            }
        }

        /// <summary>
        /// Adds a datum plane from the feature's four corner points. With
        /// ImportSupplementalGeometryScope set to Exclude no planes are imported, and with Require
        /// only top-level components get them; the other reference-geometry handlers use the same
        /// gate. Any failure is logged as a warning and the plane is skipped.
        /// </summary>
        private static void HandleRefPlaneFeature(IComponent2 swComponent, ICadDagComponent cadComponent, IFeature swFeature, bool isTopLevel)
        {
            if (importOptions.ImportSupplementalGeometryScope == EScope.Exclude ||
                importOptions.ImportSupplementalGeometryScope == EScope.Require && !isTopLevel)
            {
                return;
            }

            try
            {
                var corners = (object[])(swFeature.GetSpecificFeature2() as IRefPlane).CornerPoints;
                var pl = cadComponent.CreateCadGeometry(null, SupplementalGeometryType.Plane);

                pl.PublishedName = swFeature.Name;
                pl.Name = swFeature.Name;

                var c0 = (double[])((IMathPoint)corners[0]).ArrayData;
                var c1 = (double[])((IMathPoint)corners[1]).ArrayData;
                var c2 = (double[])((IMathPoint)corners[2]).ArrayData;
                var c3 = (double[])((IMathPoint)corners[3]).ArrayData;

                var planeCorners = new[]
                    { 
                        new Vector3d(c0[0], c0[1], c0[2]),
                        new Vector3d(c1[0], c1[1], c1[2]),
                        new Vector3d(c2[0], c2[1], c2[2]),
                        new Vector3d(c3[0], c3[1], c3[2])
                    };
                pl.CreateDatumPlane(planeCorners);
                cadComponent.AddGeometry(pl);
                AddReferenceGeometryToComponentViews(swFeature, swComponent, cadComponent, pl,
                    VisibilityState.Plane);
            }
            catch (Exception ex)
            {
                SWTranslator.logger.Log(LogLevel.Warning, "Ref plane " + swFeature.Name + " could not be imported : " + ex);
            }
        }

        /// <summary>
        /// Builds a datum axis from the six values of GetRefAxisParams, the first three and the
        /// last three passed as two vectors; any failure is logged and the axis is skipped.
        /// </summary>
        private static void HandleRefAxisFeature(IComponent2 swComponent, ICadDagComponent cadComponent, IFeature swFeature, bool isTopLevel)
        {
            if (importOptions.ImportSupplementalGeometryScope == EScope.Exclude ||
                importOptions.ImportSupplementalGeometryScope == EScope.Require && !isTopLevel)
            {
                return;
            }

            try
            {
                var refAxisParams = (double[])(swFeature.GetSpecificFeature2() as IRefAxis).GetRefAxisParams();
                var rd = cadComponent.CreateCadGeometry(null, SupplementalGeometryType.Axis);

                rd.PublishedName = swFeature.Name;
                rd.Name = swFeature.Name;
                rd.CreateDatumAxis(new Vector3d(refAxisParams[0], refAxisParams[1], refAxisParams[2]),
                                    new Vector3d(refAxisParams[3], refAxisParams[4], refAxisParams[5]));
                cadComponent.AddGeometry(rd);
                AddReferenceGeometryToComponentViews(swFeature, swComponent, cadComponent, rd,
                    VisibilityState.Axis);
            }
            catch (Exception e)
            {
                SWTranslator.logger.LogError(e, "Ref axis {Name} could not be imported", swFeature.Name);
            }
        }

        /// <summary>
        /// Builds a datum coordinate system from the transform in the feature's definition,
        /// converted by GetTransform so the scale is applied to its origin.
        /// </summary>
        private static void HandleRefCsysFeature(IComponent2 swComponent, ICadDagComponent cadComponent, IFeature swFeature, bool isTopLevel)
        {
            if (importOptions.ImportSupplementalGeometryScope == EScope.Exclude ||
                importOptions.ImportSupplementalGeometryScope == EScope.Require && !isTopLevel)
            {
                return;
            }

            try
            {
                var cst = GetTransform((IMathTransform)(swFeature.GetDefinition() as ICoordinateSystemFeatureData).Transform);
                var cd = cadComponent.CreateCadGeometry(null, SupplementalGeometryType.DatumCoordinateSystem);

                cd.PublishedName = swFeature.Name;
                cd.Name = swFeature.Name;
                cd.CreateDatumCoordinateSystem(cst, true);
                cadComponent.AddGeometry(cd);
                AddReferenceGeometryToComponentViews(swFeature, swComponent, cadComponent, cd,
                    VisibilityState.Csys);
            }
            catch (Exception ex)
            {
                SWTranslator.logger.Log(LogLevel.Warning, "Ref csys " + swFeature.Name + " could not be imported : " + ex);
            }
        }

        /// <summary>
        /// Builds a datum point from the first three values of the reference point's array.
        /// </summary>
        private static void HandleRefPointFeature(IComponent2 swComponent, ICadDagComponent cadComponent, IFeature swFeature, bool isTopLevel)
        {
            if (importOptions.ImportSupplementalGeometryScope == EScope.Exclude ||
                importOptions.ImportSupplementalGeometryScope == EScope.Require && !isTopLevel)
            {
                return;
            }

            try
            {
                var refPoint = (swFeature.GetSpecificFeature2() as IRefPoint).GetRefPoint() as IMathPoint;
                var refPointArray = refPoint.ArrayData as double[];
                var pd = cadComponent.CreateCadGeometry(null, SupplementalGeometryType.Point);

                pd.PublishedName = swFeature.Name;
                pd.Name = swFeature.Name;
                pd.CreateDatumPoint(new Vector3d(refPointArray[0], refPointArray[1], refPointArray[2]));
                cadComponent.AddGeometry(pd);
                AddReferenceGeometryToComponentViews(swFeature, swComponent, cadComponent, pd,
                    VisibilityState.Point);
            }
            catch (Exception ex)
            {
                SWTranslator.logger.Log(LogLevel.Warning, "Ref point " + swFeature.Name + " could not be imported : " + ex);
            }
        }

        /// <summary>
        /// Tessellates the segments of a curve feature into line strips and stores them as
        /// BrepCurve geometry. It runs only when cadComponent is an assembly and the component's
        /// document is not a weldment part, and it then applies the same scope gate as the other
        /// reference geometry.
        /// </summary>
        private static void HandleRefCurveFeature(IComponent2 swComponent, ICadDagComponent cadComponent, IFeature swFeature, bool isTopLevel)
        {
            if (!(cadComponent is ICadAssembly))
            {
                return;
            }
            var swPart = swComponent.GetModelDoc2() as IPartDoc;
            if (swPart != null && swPart.IsWeldment())
            {
                return; // weldment assembly components are handled in another place
            }
            if (importOptions.ImportSupplementalGeometryScope == EScope.Exclude ||
                importOptions.ImportSupplementalGeometryScope == EScope.Require && !isTopLevel)
            {
                return;
            }

            try
            {
                var swRefCurveFeature = swFeature.GetSpecificFeature2() as IReferenceCurve;

                var swSegments = (object[])swRefCurveFeature.GetSegments();
                var primitives = new Primitives();
                foreach (IEdge swSegment in swSegments)
                {
                    var swCurve = swSegment.GetCurve() as ICurve;
                    var swParams = swSegment.GetCurveParams3() as ICurveParamData;

                    // Each segment is tessellated between its own start and end parameters, with
                    // both tolerances at 1e-6; a segment that gives no points is left out.
                    var tess = swCurve.GetTessPts(1e-6, 1e-6, swParams.StartPoint, swParams.EndPoint) as double[];

                    if (tess != null)
                    {
                        // Each segment becomes its own line-strip group, with its vertex index
                        // list attached to that group.
                        var pg = new PrimitiveGroup(PrimitiveType.LineStrip, Color4f.Blue);
                        primitives.ObjectType = ObjectType.Curve;
                        primitives.AddPrimitiveGroup(pg);
                        List<int> indices = new List<int>();
                        primitives.AddVertexIndexList(pg, indices);
                        // The array holds x, y, z triples, and the loop advances i inside the call
                        // to read each triple, so six values give two vertices and two indices.
                        for (int i = 0; i < tess.Length; i++)
                        {
                            indices.Add(primitives.AddVertex(
                                (float)tess[i++],
                                (float)tess[i++],
                                (float)tess[i]));
                        }
                    }
                }

                // Geometry is added even when no segment produced points, in which case its
                // primitive set is empty.
                var sgs = cadComponent.CreateCadGeometry(null, SupplementalGeometryType.BrepCurve);

                sgs.PublishedName = swFeature.Name;
                sgs.Name = swFeature.Name;
                sgs.VisualRepresentation = primitives;
                cadComponent.AddGeometry(sgs);
                AddReferenceGeometryToComponentViews(swFeature, swComponent, cadComponent, sgs,
                    VisibilityState.Curve);
            }
            catch (Exception ex)
            {
                SWTranslator.logger.Log(LogLevel.Warning, "Ref curve " + swFeature.Name + " could not be imported : " + ex);
            }
        }

        /// <summary>
        /// True when the feature is not suppressed in the current configuration; IsSuppressed2
        /// returns one flag per configuration asked for, and only the first is read.
        /// </summary>
        private static bool ProcessFeature(IFeature swFeature)
        {
            var isSuppressed = (bool[])swFeature.IsSuppressed2((int)swInConfigurationOpts_e.swThisConfiguration, null);
            return !isSuppressed[0];
        }

        // DimXpert annotations can be created/modified without changing any other data that may trigger a new derived exchange
        private static void TraverseDAGFeaturesForMissingAnnotations(IFeature swFeature)
        {
            // Walks the document's top-level features and recurses into each component feature's
            // own features, so annotations are collected at every level. Suppressed features are
            // not filtered out here.
            while (swFeature != null)
            {
                AnnotationDataImporter.CollectKnownFeatureAnnotations(swFeature);
                if (swFeature.GetTypeName2() == "Reference")
                {
                    var component2 = swFeature.GetSpecificFeature2() as IComponent2;
                    if (component2 != null)
                    {
                        var component2Feature = component2.FirstFeature();
                        if (component2Feature != null)
                        {
                            TraverseDAGFeaturesForMissingAnnotations(component2Feature);
                        }
                    }
                }
                swFeature = swFeature.GetNextFeature() as Feature;
            }
        }

        /// <summary>
        /// Walks a chain of features and dispatches each unsuppressed one by type name: component
        /// features become CAD components under parentAssembly, and reference geometry goes to
        /// cadComponent. Sub-features are then walked with isSubFeature true, so that chain
        /// continues with GetNextSubFeature instead of GetNextFeature. A suppressed feature is
        /// skipped together with all its sub-features.
        /// </summary>
        private static void TraverseFeatures(IFeature swFeature, ICadAssembly parentAssembly, bool isSubFeature, bool compPattern,
            IMathTransform swParentTransform, ICadDagComponent cadComponent, bool isTopLevel, IComponent2 swComponent)
        {
            while (swFeature != null)
            {
                if (ProcessFeature(swFeature))
                {
                    var featureTypeName = swFeature.GetTypeName2();
                    switch (featureTypeName)
                    {
                        case "Reference":
                            {
                                HandleComponentFeature(swFeature, parentAssembly, swParentTransform);
                                break;
                            }
                        // Pattern instances are imported only when the walk is inside the
                        // sub-features of a pattern or mirror feature; anywhere else they are
                        // ignored.
                        case "ReferencePattern":
                            {
                                if (!compPattern)
                                {
                                    break;
                                }
                                HandleComponentFeature(swFeature, parentAssembly, swParentTransform);
                                break;
                            }
                        case "RefPlane":
                            {
                                HandleRefPlaneFeature(swComponent, cadComponent, swFeature, isTopLevel);
                                break;
                            }
                        case "RefAxis":
                            {
                                HandleRefAxisFeature(swComponent, cadComponent, swFeature, isTopLevel);
                                break;
                            }
                        case "CoordSys":
                            {
                                HandleRefCsysFeature(swComponent, cadComponent, swFeature, isTopLevel);
                                break;
                            }
                        case "RefPoint":
                            {
                                HandleRefPointFeature(swComponent, cadComponent, swFeature, isTopLevel);
                                break;
                            }
                        case "CurveInFile":
                        case "3DSplineCurve":
                            {
                                HandleRefCurveFeature(swComponent, cadComponent, swFeature, isTopLevel);
                                break;
                            }
                    }
                    Feature subFeature = null;
                    // Sub-features of Belt features are never visited.
                    if (featureTypeName != "Belt")
                    {
                        subFeature = swFeature.GetFirstSubFeature() as Feature;
                    }

                    if (subFeature != null)
                    {
                        // compPattern holds only for the direct sub-features of a feature named
                        // MirrorCompFeat or ending in Pattern, and is worked out again at each
                        // level.
                        var areComponentsInPattern = featureTypeName == "MirrorCompFeat" || featureTypeName.EndsWith("Pattern");
                        TraverseFeatures(subFeature, parentAssembly, true, areComponentsInPattern, swParentTransform,
                                         cadComponent, isTopLevel, swComponent);
                    }
                }
                // isSubFeature picks which sibling call continues the chain.
                swFeature = isSubFeature ? swFeature.GetNextSubFeature() as Feature : swFeature.GetNextFeature() as Feature;
            }
        }

        /// <summary>
        /// Returns whether the assembly was shown exploded, and collapses it if so; the caller
        /// passes the result back to ExplodeAssembly afterwards.
        /// </summary>
        private static bool CollapseAssembly(IModelDoc2 swModelDoc)
        {
            // Collapse the assembly in case it's exploded.
            var swAssembly = swModelDoc as IAssemblyDoc;
            bool wasExploded = swModelDoc.IsExploded();
            if (wasExploded)
            {
                swAssembly.ShowExploded(false);
            }
            return wasExploded;
        }

        /// <summary>
        /// Meant for assembly documents only, because the cast result is used directly.
        /// </summary>
        private static void ExplodeAssembly(IModelDoc2 swModelDoc)
        {            
            (swModelDoc as IAssemblyDoc).ShowExploded(true);
        }

        /// <summary>
        /// Builds the DAG under rootAssembly for the active document. The annotation walk runs
        /// first, with three numeric preference toggles forced on and then restored. An assembly
        /// gets its root CAD assembly, is traversed while collapsed, and gets its exploded view and
        /// display states, or is removed when it ends with no instances. A part document becomes
        /// either a weldment assembly or a single top-level part whose features are traversed for
        /// reference geometry.
        /// </summary>
        private static void PopulateDag(ICadAssembly rootAssembly)
        {
            IMathTransform swParentTransform = SWTranslator.SolidWorksApp.GetMathUtility().CreateTransform(new[]
                    {
                        1.0, 0.0, 0.0, 
                        0.0, 1.0, 0.0,
                        0.0, 0.0, 1.0,
                        0.0, 0.0, 0.0,
                        1.0, 0.0, 0.0,0.0
                    }) as IMathTransform;

            var rootFeature = SWTranslator.ActiveDocument.FirstFeature() as IFeature;

            if (rootFeature == null)
            {
                throw new ApplicationException("Could not get the first feature in the document.");
            }

            // Reference planes, axes, and triads may not be visible on the import part.
            // Set the visibility preferences to true before search the DAG for supplemental geometry.
            var modelDocExt = SWTranslator.ActiveDocument.Extension;
            // The current values are kept so they can be put back after
            // TraverseDAGFeaturesForMissingAnnotations.
            bool isRefPlanesVisible = modelDocExt.GetUserPreferenceToggle(32,
                                                                          (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
            bool isRefTriadsVisible = modelDocExt.GetUserPreferenceToggle(360,
                                                                          (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
            bool isRefAxesVisible = modelDocExt.GetUserPreferenceToggle(33, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);

            modelDocExt.SetUserPreferenceToggle(32,
                                                (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, true);
            modelDocExt.SetUserPreferenceToggle(360,
                                                (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, true);
            modelDocExt.SetUserPreferenceToggle(33, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, true);

            // Annotations are collected across all levels before any CAD component is made.
            TraverseDAGFeaturesForMissingAnnotations(rootFeature);

            // The toggles are restored before the DAG is built, so later reads of them see the
            // document's own values.
            modelDocExt.SetUserPreferenceToggle(32,
                                                (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, isRefPlanesVisible);
            modelDocExt.SetUserPreferenceToggle(360,
                                                (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, isRefTriadsVisible);
            modelDocExt.SetUserPreferenceToggle(33, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, isRefAxesVisible);

            // The root component of the active configuration is used for instance keys and crumb
            // paths.
            var rootComponent = SWTranslator.ActiveDocument.ConfigurationManager.ActiveConfiguration.GetRootComponent3(true);
            if (SWTranslator.ActiveDocument is IAssemblyDoc)
            {
                ICadAssembly cadAssembly;
                ICadInstance cadAssemblyInstance;
                string instancekey, dagKey;
                bool isNew;

                // isTopLevel is true here, and cadAssembly becomes both the parent and the owner
                // of reference geometry for the root features.
                FindOrCreateCadAssemblyAndInstance(rootComponent, rootAssembly, swParentTransform,
                    out cadAssembly, out cadAssemblyInstance, out instancekey, out dagKey, true, out isNew);
                bool wasExploded = CollapseAssembly(SWTranslator.ActiveDocument);

                TraverseFeatures(rootFeature, cadAssembly, false, false, swParentTransform, cadAssembly, true, rootComponent);
                if (cadAssembly.InstanceCount > 0)
                {
                    ProcessExplodeView(rootComponent, true, cadAssembly);
                    ProcessDisplayStates(rootComponent, true, cadAssembly);
                }
                else
                {
                    // This could only happen if all the children of the component were suppressed.
                    rootAssembly.RemoveInstance(cadAssemblyInstance);
                    RemoveCadAssemblyAndInstanceFromDocument(cadAssembly, cadAssemblyInstance, instancekey);
                }

                // Exploding again comes last, after ProcessExplodeView has collapsed the assembly.
                if (wasExploded)
                {
                    ExplodeAssembly(SWTranslator.ActiveDocument);
                }
            }
            else if (SWTranslator.ActiveDocument is IPartDoc)
            {
                var swPart = SWTranslator.ActiveDocument as IPartDoc;
                // Weldment part documents are imported as assemblies of their bodies, even at the
                // top level.
                if (swPart.IsWeldment())
                {
                    ICadAssembly weldmentAssy;
                    HandleWeldmentPart(swPart, rootAssembly, swParentTransform, rootFeature, rootComponent, true, out weldmentAssy);
                }
                else
                {
                    var cadPart = CreateTopLevelPart(rootComponent, rootAssembly);
                    TraverseFeatures(rootFeature, rootAssembly, false, false, swParentTransform, cadPart, true, rootComponent);
                    // A null component makes ProcessDisplayStates work on the active document.
                    ProcessDisplayStates(null, true, cadPart);
                }
            }
        }

        /// <summary>
        /// Sets the name and resets the published name to a copy of it, so both start out equal.
        /// </summary>
        private static void SetEntityName(ICadDagBase cadEntity, string name)
        {
            cadEntity.Name = name;
            cadEntity.ResetPublishedName(string.Copy(cadEntity.Name));
        }

        /// <summary>
        /// Moves GDT attachment records filed under a weldment assembly id to a cut-list part whose
        /// kernel faces carry the same names, re-adding them under cadPartId through
        /// AddAnnotationAttachmentNameInfo. The loop runs over a copy so records can be removed
        /// from the live list during it. Records for faces F1 and F9, against a part with faces F1
        /// and F2, move F1's record and leave only F9's. An emptied list is removed from the map.
        /// </summary>
        private static void FixGdtAnnotationMap(int parentAssemblyId, IKernelPart kernelPart, int cadPartId)
        {
            List<AnnotationAttachmentNameInfo> infos;
            if (!cadDocIdToGdtAttachmentMap.TryGetValue(parentAssemblyId, out infos))
            {
                return;
            }
            var infosCopy = infos.ToArray();
            foreach (IKernelFace kernelFace in kernelPart.GetKernelFaces())
            {
                var faceName = kernelFace.GetName();
                if (string.IsNullOrEmpty(faceName))
                {
                    continue;
                }
                foreach (AnnotationAttachmentNameInfo info in infosCopy)
                {
                    if (faceName == info.faceName)
                    {
                        AnnotationDataImporter.AddAnnotationAttachmentNameInfo(info.gdtId, cadPartId, info.faceName, info.annotationOwnerId);
                        infos.Remove(info);
                    }
                }
            }
            if (infos.Count > 0)
            {
                cadDocIdToGdtAttachmentMap[parentAssemblyId] = infos;
            }
            else
            {
                cadDocIdToGdtAttachmentMap.Remove(parentAssemblyId);
            }
        }

        /// <summary>
        /// Exports the whole weldment once and turns each remaining kernel part into its own CAD
        /// part, instanced with a default transform under parentCadAssembly. With several parts,
        /// unwanted ones are filtered out and wire parts become curves on the assembly. Returns
        /// whether the assembly has any instance afterwards, including after an exception, which is
        /// only logged.
        /// </summary>
        private static bool CreateCadDocPartsForCutListBodies(IPartDoc swPart, string configurationName, ICadAssembly parentCadAssembly, IComponent2 swComponent)
        {
            IKernelAssembly rootAssembly = null;
            ICadKernel kernel = null;
            try
            {
                if (!InitializeParasolidSession(out kernel).Success)
                {
                    return false;
                }
                var psFilePath = SWTranslator.TempFolderPath + Path.DirectorySeparatorChar + Guid.NewGuid() + ".x_t";

                // If the export fails nothing is built, and the finally block still closes the
                // session.
                if (!ConvertToParasolid(psFilePath, swPart as IModelDoc2, configurationName))
                {
                    return false;
                }
                ArrayList partIds = ReadParasolidFile(psFilePath, kernel, out rootAssembly);
                ArrayList includeField = null;
                if (partIds != null && partIds.Count > 0)
                {
                    if (partIds.Count > 1)
                    {
                        includeField = kernel.FilterUnwantedParts(partIds, importOptions);
                        TransferCurveGeometry(includeField, parentCadAssembly, kernel, swComponent);
                    }
                    else if (partIds.Count == 1)
                    {
                        // A single part is used without filtering, so in this case no wire part is
                        // turned into a curve.
                        includeField = new ArrayList { (int)partIds[0] };
                    }
                }

                if (includeField == null)
                {
                    return false;
                }
                // Each kernel part becomes its own CAD part and, when it has faces, its own
                // instance.
                foreach (int partId in includeField)
                {
                    var cadPart = CreateCadPart();
                    IKernelPart pkPart = kernel.GetFactory().CreateKernelPart(kernel, new KernelId(partId));
                    BuildCadPart(kernel, pkPart, cadPart, configurationName);
                    // Records are moved, face names mapped and GDT associations bound in that
                    // order, all for this part's id.
                    FixGdtAnnotationMap(parentCadAssembly.Id, pkPart, cadPart.Id);
                    MapFaceNamesToFaceIds(cadPart.Id, pkPart);
                    BindGdtAssociations(cadPart.Id);
                    if (cadPart.CurrentFaceCount > 0)
                    {
                        // Update part entity name
                        foreach (IKernelFace kernelFace in pkPart.GetKernelFaces())
                        {
                            var faceName = kernelFace.GetName();
                            if (string.IsNullOrEmpty(faceName))
                            {
                                continue;
                            }
                            // The part is named from the ANARKBODY tag that SetBodyNames wrote
                            // into the face names. Every group in the pattern is optional, so the
                            // first named face always matches and decides the name.
                            var match = nameAndIdExtracter.Match(faceName);
                            if (!match.Success)
                            {
                                continue;
                            }
                            SetEntityName(cadPart, match.Groups["bodyName"].Value);
                            break;
                        }
                    }
                    else
                    {
                        // A part that produced no faces is removed and gets no instance.
                        cadDocument.GetProduct().RemovePart(cadPart);
                        cadPart = null;
                    }
                    kernel.DeleteEntity(partId);
                    // The same file path is deleted on every pass; after the first, File.Delete
                    // finds no file, which it accepts without an error.
                    File.Delete(psFilePath);
                    if (cadPart != null)
                    {
                        // Create a new CadInstance for new CadPart
                        ICadInstance cadInstance = cadDocument.GetProduct().CreateCadInstance();
                        cadInstance.ReferencedEntity = cadPart;
                        SetEntityName(cadInstance, cadPart.PublishedName);
                        cadInstance.SetTransform(new Matrix4x4());
                        cadInstance.ActionId = SWTranslator.ImportActionId;
                        parentCadAssembly.AddInstance(cadInstance);
                    }
                }
            }
            catch (Exception)
            {
                SWTranslator.logger.Log(LogLevel.Warning, "An exception occurred while reading Parasolid data.");
            }
            finally
            {
                if (rootAssembly != null)
                {
                    kernel.DeleteRootAssembly(rootAssembly);
                }
                if (kernel != null) TerminateParasolidSession(kernel);
            }
            return parentCadAssembly.InstanceCount > 0;
        }

        /// <summary>
        /// Tags the first face of each body with an ANARKBODY- prefix and the body name, which
        /// CreateCadDocPartsForCutListBodies reads back from the kernel face names after export.
        /// Returns the tagged faces.
        /// </summary>
        private static IEnumerable<IFace2> SetBodyNames(IPartDoc swPart)
        {
            var bodiesWithNoEdges = new Collection<IFace2>();

            // Despite the variable names, the first call asks for solid bodies and the second for
            // sheet bodies.
            var sheetBodies = (object[])swPart.GetBodies2((int)swBodyType_e.swSolidBody, false);

            if (sheetBodies != null)
            {
                foreach (IBody2 surfaceBody in sheetBodies)
                {
                    if (string.IsNullOrEmpty(surfaceBody.Name))
                    {
                        // The loop stops at the first body without a name, and bodies after it are
                        // not tagged.
                        break;
                    }
                    var value = surfaceBody.GetFirstFace() as IEntity;
                    // The tag is appended to the existing face name, and skipped when already
                    // present, so repeated calls do not stack tags.
                    if (!value.ModelName.Contains("ANARKBODY"))
                    {
                        value.ModelName = value.ModelName + ("ANARKBODY-" + surfaceBody.Name);
                        bodiesWithNoEdges.Add(value as IFace2);
                    }
                }
            }

            var solidBodies = (object[])swPart.GetBodies2((int)swBodyType_e.swSheetBody, false);

            if (solidBodies != null)
            {
                foreach (IBody2 solidBody in solidBodies)
                {
                    // Here the face name is replaced by the tag outright, even when it is already
                    // tagged.
                    object val = solidBody.GetFirstFace();
                    ((IEntity)val).ModelName = "ANARKBODY-" + solidBody.Name;
                    bodiesWithNoEdges.Add(val as IFace2);
                }
            }
            return bodiesWithNoEdges;
        }

        /// <summary>
        /// Imports a weldment part as a CAD assembly whose parts are its exported bodies. A new
        /// weldment gets an assembly, an instance, tagged body names, a temporary part if it has
        /// assembly features, views and the cut-list parts; it is removed when no part can be made.
        /// Returns true when a temporary part was needed, even if it could not be created, and
        /// false for existing weldments or after a logged exception. An existing weldment only
        /// gains an instance for an unregistered key.
        /// </summary>
        internal static bool HandleWeldmentPart(IPartDoc swPart, ICadAssembly parentCadAssembly, IMathTransform swParentTransform, 
            IFeature swFeature, IComponent2 swComponent, bool isTopLevel, out ICadAssembly weldmentAssy)
        {
            var swModel = swPart as IModelDoc2;
            string instanceKey, configurationName, dagCompKey;
            bool hasAssemblyFeatures;

            // Weldments use assembly-style keys; the configuration name and dagCompKey come from
            // the same call.
            instanceKey = GetAssemblyCadInstanceKey(swComponent, out configurationName, out dagCompKey, out hasAssemblyFeatures);
            // weldments are assembly documents though components don't have assembly features
            weldmentAssy = GetCadDagComponent(swModel, dagCompKey) as ICadAssembly;
            if (weldmentAssy == null)
            {
                weldmentAssy = cadDocument.GetProduct().CreateCadAssembly();
                SetEntityName(weldmentAssy, Path.GetFileNameWithoutExtension(swModel.GetPathName()));
                weldmentAssy.ActionId = SWTranslator.ImportActionId;
                GetCustomProperties(swModel, weldmentAssy, string.Empty, isTopLevel);

                var cadInstance = cadDocument.GetProduct().CreateCadInstance();
                cadInstance.ReferencedEntity = weldmentAssy;
                AddCadAssemblyToInstance(cadInstance, parentCadAssembly, swComponent, swParentTransform, isTopLevel);

                ICadInstance instance;
                if (!instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out instance))
                {
                    instanceKeyToCadInstanceMap.Add(instanceKey, cadInstance);
                }
                else if (instance.Id != cadInstance.Id)
                {
                    SWTranslator.logger.LogDebug("instanceKeyToCadInstanceMap already has {key} assigned to {key}, not {new}", instanceKey, instance.Id, cadInstance.Id);
                }

                try
                {
                    IPartDoc tempswPart = null;
                    // Body names are tagged on the original part before any temporary copy is
                    // made.
                    SetBodyNames(swPart);
                    // Part windows stay hidden until the finally block, which also runs on the
                    // early returns.
                    SWTranslator.SolidWorksApp.DocumentVisible(false, (int)swDocTemplateTypes_e.swDocPART);

                    if (hasAssemblyFeatures)
                    {
                        // Create a temp part so that we can export and explode the temporary part without affecting the main
                        // assembly.
                        tempswPart = CreateTemporarySwPart(swComponent);
                        // If the temporary part cannot be made, the half-built assembly and its
                        // instance are removed, and true is still returned.
                        if (tempswPart == null)
                        {
                            parentCadAssembly.RemoveInstance(cadInstance);
                            RemoveCadAssemblyAndInstanceFromDocument(weldmentAssy, cadInstance, instanceKey);
                            return true;
                        }
                    }

                    // Views need the crumb path, which includes this instance because its key was
                    // registered above.
                    var swComponentCrumbPath = GetCrumbPath(swComponent, null);
                    if (swComponentCrumbPath != null)
                    {
                        AnnotationDataImporter.GetPartAnnotationsAndViews(tempswPart, swPart, weldmentAssy, configurationName,
                            importOptions, isTopLevel, true, swComponentCrumbPath, swComponent);
                    }
                    else
                    {
                        SWTranslator.logger.LogError("Views could not be imported for {Name2} since an error occurred when retreiving crumb path.", swComponent.Name2);
                    }

                    // The temporary part, when there is one, is what gets exported.
                    if (!CreateCadDocPartsForCutListBodies(tempswPart ?? swPart, configurationName, weldmentAssy, swComponent))
                    {
                        parentCadAssembly.RemoveInstance(cadInstance);
                        RemoveCadAssemblyAndInstanceFromDocument(weldmentAssy, cadInstance, instanceKey);
                    }
                    else
                    {
                        // Weldments built from a temporary part are tracked by assembly id instead
                        // of being registered for reuse.
                        if (tempswPart == null)
                        {
                            AddItemToModelDocToCadDagComponentMap(swModel, dagCompKey, weldmentAssy);
                        }
                        else
                        {
                            cadCompIdToTempPartDocMap[weldmentAssy.Id] = tempswPart;
                        }

                        // weldments are awkward in that they have no component features in the swfeature manager. We need to traverse any
                        // features in the component features manager to pick up sub components. The swFeature handed to us here refers to the
                        // to the component in the parent's feature manager having the componentID of the weldment.
                        if (swComponent.IsRoot())
                        {
                            AnnotationDataImporter.cadDagComponentForView3D = weldmentAssy;
                            // At the root, the given feature chain is walked as a top-level
                            // traversal, with the parent assembly as parent and the weldment as
                            // owner of reference geometry.
                            TraverseFeatures(swFeature, parentCadAssembly, false, false, swParentTransform, weldmentAssy, true, swComponent);
                        }
                        else
                        {
                            TraverseComponentFeatures(swComponent, weldmentAssy, swParentTransform, weldmentAssy);
                        }

                        ProcessDisplayStates(swComponent, isTopLevel, weldmentAssy);
                    }
                    return hasAssemblyFeatures;
                }
                catch (Exception e)
                {
                    SWTranslator.logger.LogError(e, "An error occurred during import of weldment part : {Name2}", swComponent.Name2);
                }
                finally
                {
                    SWTranslator.SolidWorksApp.DocumentVisible(true, (int)swDocTemplateTypes_e.swDocPART);
                }
            }
            else
            {
                ICadInstance cadInstance;
                if (!instanceKeyToCadInstanceMap.TryGetValue(instanceKey, out cadInstance)) // the instance may already exist, so only add it if it isn't in the map
                {
                    cadInstance = cadDocument.GetProduct().CreateCadInstance();
                    cadInstance.ReferencedEntity = weldmentAssy;
                    AddCadAssemblyToInstance(cadInstance, parentCadAssembly, swComponent, swParentTransform, isTopLevel);
                    instanceKeyToCadInstanceMap.Add(instanceKey, cadInstance);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a part's or assembly's box as [min x, min y, min z, max x, max y, max z] into a
        /// BBox. Any other document leaves the six zeros, giving a box of the single point at the
        /// origin.
        /// </summary>
        internal static BBox GetModelDocBBox(IModelDoc2 swModelDoc)
        {
            // Check if doc is part or assembly
            double[] modelBox = new double[6];
            if (swModelDoc is IPartDoc)
            {
                modelBox = (double[])((IPartDoc)swModelDoc).GetPartBox(true);
            }
            else if (swModelDoc is IAssemblyDoc)
            {
                modelBox = (double[])((IAssemblyDoc)swModelDoc).GetBox(0);
            }
            Vector3d bboxMin = new Vector3d(modelBox[0], modelBox[1], modelBox[2]);
            Vector3d bboxMax = new Vector3d(modelBox[3], modelBox[4], modelBox[5]);
            BBox bbox = new BBox();
            bbox.Add(bboxMin);
            bbox.Add(bboxMax);
            return bbox;
        }

        /// <summary>
        /// Returns the feature's box, or an empty box when there is no feature or GetBox fails.
        /// </summary>
        private static BBox GetReferenceGeometryBBox(IFeature swFeature)
        {
            var bbox = new BBox();
            object refGeomBBox = null;
            if (swFeature != null && swFeature.GetBox(ref refGeomBBox))
            {
                double[] reffedgeBox = refGeomBBox as double[];
                var reffedgeBoxMin = new Vector3d(reffedgeBox[0], reffedgeBox[1], reffedgeBox[2]);
                var reffedgeBoxMax = new Vector3d(reffedgeBox[3], reffedgeBox[4], reffedgeBox[5]);
                bbox.Add(reffedgeBoxMin);
                bbox.Add(reffedgeBoxMax);
            }
            return bbox;
        }

        /// <summary>
        /// Returns the d term of the plane n·x + d = 0 through planePoint: with normal (0, 0, 1)
        /// and point (0, 0, 5), d is -5.
        /// </summary>
        private static double PlaneCoefficientD(double[] planePoint, double[] planeNormal)
        {
            return -(planeNormal[0] * planePoint[0] + planeNormal[1] * planePoint[1]
                    + planeNormal[2] * planePoint[2]);
        }

        /// <summary>
        /// Gives the distance along direction from pointStart to the plane, as the absolute value
        /// of -(d + n·p) / (n·direction). For the plane z = 5, a start at the origin and direction
        /// (0, 0, 1): -(-5 + 0) / 1 = 5. The result is in units of direction's length, which is why
        /// callers normalize first.
        /// </summary>
        private static double GetDistance(double[] pointStart, double[] direction, double[] planePoint, double[] planeNormal)
        {
            return Math.Abs(-(PlaneCoefficientD(planePoint, planeNormal) 
                            + planeNormal[0] * pointStart[0] + planeNormal[1] * pointStart[1] + planeNormal[2] * pointStart[2]) /
                            (planeNormal[0] * direction[0]
                            + planeNormal[1] * direction[1] + planeNormal[2] * direction[2]));
        }

        /// <summary>
        /// Returns a new unit-length copy of the first three values: (3, 0, 4) gives (0.6, 0, 0.8).
        /// Lengths under 1e-06 are clamped to avoid dividing by zero, so a zero vector comes back
        /// as zero.
        /// </summary>
        private static double[] Normalize(double[] normal)
        {
            double[] normalizedNormal = new double[3];
            normalizedNormal[0] = normal[0];
            normalizedNormal[1] = normal[1];
            normalizedNormal[2] = normal[2];

            double vectorLength = Math.Sqrt(normalizedNormal[0] * normalizedNormal[0] + normalizedNormal[1] * normalizedNormal[1] + normalizedNormal[2] * normalizedNormal[2]);
            if (vectorLength < 1e-06)
            {
                vectorLength = 1e-06;
            }

            normalizedNormal[0] *= 1.0 / vectorLength;
            normalizedNormal[1] *= 1.0 / vectorLength;
            normalizedNormal[2] *= 1.0 / vectorLength;
            return normalizedNormal;
        }

        /// <summary>
        /// Returns the largest distance of the eight box corners from the line through position
        /// along viewDirection; CalcViewPositionTargetDistanceWindowSize uses it as a window size.
        /// </summary>
        private static double MaxFitBBoxRadius(BBox bbox, Vector3d viewDirection, Vector3d position)
        {
            double radius = 0;
            var point = new Vector3d() { X = bbox.Min.X, Y = bbox.Min.Y, Z = bbox.Min.Z };
            var r = FitRadius(viewDirection, position, point);
            if (r > radius)
            {
                radius = r;
            }
            point.X = bbox.Max.X;
            point.Y = bbox.Min.Y;
            point.Z = bbox.Min.Z;
            r = FitRadius(viewDirection, position, point);
            if (r > radius)
            {
                radius = r;
            }
            point.X = bbox.Min.X;
            point.Y = bbox.Max.Y;
            point.Z = bbox.Min.Z;
            r = FitRadius(viewDirection, position, point);
            if (r > radius)
            {
                radius = r;
            }
            point.X = bbox.Max.X;
            point.Y = bbox.Max.Y;
            point.Z = bbox.Min.Z;
            r = FitRadius(viewDirection, position, point);
            if (r > radius)
            {
                radius = r;
            }
            point.X = bbox.Min.X;
            point.Y = bbox.Min.Y;
            point.Z = bbox.Max.Z;
            r = FitRadius(viewDirection, position, point);
            if (r > radius)
            {
                radius = r;
            }
            point.X = bbox.Max.X;
            point.Y = bbox.Min.Y;
            point.Z = bbox.Max.Z;
            r = FitRadius(viewDirection, position, point);
            if (r > radius)
            {
                radius = r;
            }
            point.X = bbox.Min.X;
            point.Y = bbox.Max.Y;
            point.Z = bbox.Max.Z;
            r = FitRadius(viewDirection, position, point);
            if (r > radius)
            {
                radius = r;
            }
            point.X = bbox.Max.X;
            point.Y = bbox.Max.Y;
            point.Z = bbox.Max.Z;
            r = FitRadius(viewDirection, position, point);
            if (r > radius)
            {
                radius = r;
            }
            return radius;
        }

        /// <summary>
        /// Applies the same measure to every vertex of the GDT primitives; with no vertices the
        /// result is 0.
        /// </summary>
        private static double MaxFitPrimitivesRadius(List<IPrimitives> gdtPrimitives, Vector3d viewDirection, Vector3d position)
        {
            double radius = 0;
            Vector3d point = new Vector3d();
            foreach (var primitives in gdtPrimitives)
            {
                var vertexCount = primitives.VertexCount;
                for (int i = 0; i < vertexCount; ++i)
                {
                    var coord = primitives.GetVertex(i);
                    point.X = coord.X;
                    point.Y = coord.Y;
                    point.Z = coord.Z;
                    var r = FitRadius(viewDirection, position, point);
                    if (r > radius)
                    {
                        radius = r;
                    }
                }
            }
            return radius;
        }

        /// <summary>
        /// Places an orthographic camera for namedView. The position is the full box's center moved
        /// back along the view direction by 1.5 times the box diagonal, and TargetDistance is that
        /// distance. The center of bbox is then projected backwards onto the plane through that
        /// position facing the view direction. The window size comes either from bbox or the GDT
        /// vertices seen from that projected point, or from the full box seen from the position.
        /// </summary>
        private static void CalcViewPositionTargetDistanceWindowSize(ImportOptions importOptions, INamedView namedView,
            BBox fullBoundingbox, BBox bbox, List<IPrimitives> gdtPrimitives, bool useFullBoundingBox)
        {
            // A full box with diagonal 10 places the camera 15 units behind its center, and
            // TargetDistance becomes 15.
            namedView.Position = fullBoundingbox.Center().ScaleAndAdd(namedView.ViewDirection, -fullBoundingbox.DiagonalSize * 1.5);
            namedView.TargetDistance = (float)namedView.Position.DistanceBetween(fullBoundingbox.Center());

            // Get projection of the position onto the center plane
            Vector3d projectionFrom = new Vector3d();
            double[] newPoint = new double[3];
            double[] prodPoint = new double[3];
            double[] revDir = new double[3];
            double[] pvPoint = new double[3];
            double[] camPos = new double[3];

            prodPoint[0] = bbox.Center().X;
            prodPoint[1] = bbox.Center().Y;
            prodPoint[2] = bbox.Center().Z;
            
            revDir[0] = -namedView.ViewDirection.X;
            revDir[1] = -namedView.ViewDirection.Y;
            revDir[2] = -namedView.ViewDirection.Z;
            
            pvPoint[0] = namedView.Position.X;
            pvPoint[1] = namedView.Position.Y;
            pvPoint[2] = namedView.Position.Z;
            
            camPos[0] = namedView.ViewDirection.X;
            camPos[1] = namedView.ViewDirection.Y;
            camPos[2] = namedView.ViewDirection.Z;

            // Both vectors are normalized so GetDistance returns a length in model units.
            revDir = Normalize(revDir);
            camPos = Normalize(camPos);

            // The plane passes through the camera position with the view direction as normal;
            // distance is how far back from bbox's center, along the reversed view direction, that
            // plane lies.
            double distance = GetDistance(prodPoint, revDir, pvPoint, camPos);

            newPoint[0] = prodPoint[0] + revDir[0] * distance;
            newPoint[1] = prodPoint[1] + revDir[1] * distance;
            newPoint[2] = prodPoint[2] + revDir[2] * distance;

            projectionFrom.X = newPoint[0];
            projectionFrom.Y = newPoint[1];
            projectionFrom.Z = newPoint[2];

            double radius;
            
            // Visible GDT vertices, when given, decide the fitted radius; otherwise the corners of
            // bbox do.
            if (gdtPrimitives != null && gdtPrimitives.Count > 0)
            {
                radius = MaxFitPrimitivesRadius(gdtPrimitives, namedView.ViewDirection, projectionFrom);
            }
            else
            {
                radius = MaxFitBBoxRadius(bbox, namedView.ViewDirection, projectionFrom);
            }
            var radius2 = MaxFitBBoxRadius(fullBoundingbox, namedView.ViewDirection, namedView.Position);
            // The fitted window and projected position are used only when FitViewsToVisibleGDT is
            // on, the full box was not requested, and the fitted radius is below 1.5 times the
            // full one. A fitted radius of 4 against a full radius of 2 fails the test, and the
            // full box wins.
            if (importOptions.FitViewsToVisibleGDT && !useFullBoundingBox && radius < radius2 * 1.5)
            {
                namedView.WindowSize = (float)radius;
                namedView.Position.X = projectionFrom.X; 
                namedView.Position.Y = projectionFrom.Y;
                namedView.Position.Z = projectionFrom.Z;
            }
            else
            {
                namedView.WindowSize = (float)radius2;
            }
        }

        /// <summary>
        /// Gets the document box and sizes the camera. With a non-empty GDT box, the full box grows
        /// to include it and the view is fitted to the GDT box alone; otherwise the document box
        /// serves both roles. Returns the box used for fitting.
        /// </summary>
        private static BBox CalcBoundingBoxAndViewPositionTargetDistanceWindowSize(IModelDoc2 swModelDoc, ImportOptions importOptions, INamedView namedView, 
            BBox gdtBBox, List<IPrimitives> gdtPrimitives, bool useFullBoundingBox)
        {
            BBox bbox;
            var bboxNoGdt = GetModelDocBBox(swModelDoc);
            if (gdtBBox != null && !gdtBBox.IsEmpty())
            {
                bboxNoGdt.Add(gdtBBox);
                var newBBox = new BBox();
                newBBox.Add(gdtBBox);
                bbox = newBBox;
            }
            else
            {
                bbox = bboxNoGdt;
            }
            CalcViewPositionTargetDistanceWindowSize(importOptions, namedView, bboxNoGdt, bbox, gdtPrimitives, useFullBoundingBox);
            return bbox;
        }

        /// <summary>
        /// Sets the camera orientation, then its position and size. 2D views look down -Z with +Y
        /// up. Otherwise the up vector uses orientation values 1, 4 and 7, and the view direction
        /// the negated values 2, 5 and 8.
        /// </summary>
        internal static void AddCameraInformation(ImportOptions importOptions, double[] orientationData, bool is2DView, INamedView namedView, IModelDoc2 swModelDoc, 
            BBox gdtBBox, List<IPrimitives> gdtPrimitives, bool useFullBoundingBox)
        {
            // Add Camera
            if (is2DView)
            {
                namedView.UpVector = new Vector3d(0.0, 1.0, 0.0);
                namedView.ViewDirection = new Vector3d(0.0, 0.0, -1.0);
            }
            else
            {
                namedView.UpVector = new Vector3d(orientationData[1], orientationData[4], orientationData[7]);
                namedView.ViewDirection = new Vector3d(-orientationData[2], -orientationData[5], -orientationData[8]);
            }

            // The projection is always orthographic, with a fixed field of view.
            namedView.Projection = EViewProjectionMode.Orthographic;
            namedView.FieldOfView = 0.83273715f;

            CalcBoundingBoxAndViewPositionTargetDistanceWindowSize(swModelDoc, importOptions, namedView, gdtBBox, gdtPrimitives, useFullBoundingBox);
        }

        /// <summary>
        /// Sets the camera from a saved 3D view's rotation, translation and scale. Up and direction
        /// use the same rotation entries as AddCameraInformation and are normalized. The center of
        /// rotation is built along the right, up and backward axes from rotation elements 9 to 11
        /// and from the translation divided by scale. The window shrinks as scale grows: scale 2
        /// gives 0.16 / 2 = 0.08.
        /// </summary>
        internal static void AddCameraInformationView3D(double[] rotation, double[] translation, double scale, INamedView namedView, IModelDoc2 swModelDoc)
        {
            // Add Camera
            // Create up vector from rotation
            namedView.UpVector = new Vector3d(rotation[1], rotation[4], rotation[7]);
            namedView.ViewDirection = new Vector3d(-rotation[2], -rotation[5], -rotation[8]);
            namedView.UpVector.NormalizeInPlace();
            namedView.ViewDirection.NormalizeInPlace();
            var viewUp = new Vector3d(namedView.UpVector.X, namedView.UpVector.Y, namedView.UpVector.Z);
            var viewDir = new Vector3d(-namedView.ViewDirection.X, -namedView.ViewDirection.Y, -namedView.ViewDirection.Z);
            // The right axis is up crossed with the backward direction, which gives a right-handed
            // right, up, back frame.
            var viewRight = viewUp.Cross(viewDir);
            viewRight.NormalizeInPlace();
            viewUp.NormalizeInPlace();
            viewDir.NormalizeInPlace();

            namedView.Projection = EViewProjectionMode.Orthographic;
            namedView.FieldOfView = 0.83273715f;
            var bbox = GetModelDocBBox(swModelDoc);
            // centOfRot starts at the origin and gathers six offsets along those three axes.
            Vector3d centOfRot = new Vector3d(0, 0, 0);
            centOfRot = centOfRot.Add(viewRight.Scale(-rotation[9]));
            centOfRot = centOfRot.Add(viewUp.Scale(-rotation[10]));
            centOfRot = centOfRot.Add(viewDir.Scale(-rotation[11]));
            centOfRot = centOfRot.Add(viewRight.Scale(-translation[0] / scale));
            centOfRot = centOfRot.Add(viewUp.Scale(-translation[1] / scale));
            centOfRot = centOfRot.Add(viewDir.Scale(-translation[2] / scale));
            // The camera sits a fixed multiple of the document box's diagonal back from the center
            // of rotation, and TargetDistance is measured from there.
            namedView.Position = centOfRot.Add(namedView.ViewDirection.Scale(-bbox.DiagonalSize * 1000.5));
         
            namedView.TargetDistance = (float)namedView.Position.DistanceBetween(centOfRot);
            namedView.WindowSize = 0.16f / (float)scale;
        }

        /// <summary>
        /// Returns the component and those descendants that are visible and have every ancestor
        /// visible, or null if any SolidWorks call throws; callers stop when they get null.
        /// </summary>
        private static IEnumerable<IComponent2> FindVisibleComponents(IComponent2 swComponent)
        {
            try
            {
                var visibleComponents = new Collection<IComponent2>();
                var allComponents = new Collection<IComponent2>();
                GetAllComponents(swComponent, allComponents);
                foreach (IComponent2 child in allComponents)
                {
                    // Each component's own flag is checked first, then every ancestor up to the
                    // top.
                    if (child.Visible != (int)swComponentVisibility_e.swComponentVisible)
                    {
                        continue;
                    }

                    var visible = true;

                    for (Component2 parent = child.GetParent(); parent != null; parent = parent.GetParent())
                    {
                        if (parent.Visible != (int)swComponentVisibility_e.swComponentVisible)
                        {
                            visible = false;
                            break;
                        }
                    }
                    if (visible)
                    {
                        visibleComponents.Add(child);
                    }
                }
                return visibleComponents;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns every registered instance key that contains this component's key as text. That
        /// takes in its own key and the keys of its descendants, since theirs begin with it.
        /// Visibility is not checked here.
        /// </summary>
        private static List<string> FindVisibleComponentInstanceKeys(IComponent2 swComponent)
        {
            var visibleInstanceKeys = new List<string>();
            bool hasAssemblyFeatures;
            var kprefix = GetComponentCadInstanceKey(swComponent, out hasAssemblyFeatures);
            foreach (var key in instanceKeyToCadInstanceMap.Keys)
            {
                if (key.Contains(kprefix))
                {
                    visibleInstanceKeys.Add(key);
                }
            }
            return visibleInstanceKeys;
        }

        /// <summary>
        /// Finds the single component in swParentComponent's tree whose Name2 equals
        /// swComponentName. No match, or more than one, gives null, because Single throws and the
        /// exception is caught.
        /// </summary>
        private static IComponent2 GetComponentInMainAssembly(IComponent2 swParentComponent, string swComponentName)
        {
            try
            {
                var allComponents = new Collection<IComponent2>();
                GetAllComponents(swParentComponent, allComponents);

                return allComponents.Single(c => c.Name2 == swComponentName);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a part occurrence's key from the parent assembly's key and "|", then the
        /// component's Name2, "|" and the referenced configuration. For assembly features it adds
        /// "|EMPTIED", or "|" and the sorted body names joined. Parent key P, with Bolt-1 in
        /// configuration M6 and bodies B and A, gives "P|Bolt-1|M6|AB". A component without a model
        /// document gives the empty string.
        /// </summary>
        internal static string GetPartCadInstanceKey(IComponent2 swPart, out bool hasAssemblyFeatures)
        {
            hasAssemblyFeatures = false;
            string instanceKey = "";

            if (swPart.GetModelDoc2() is IModelDoc2)
            {
                var configurationName = swPart.ReferencedConfiguration;
                string parentInstanceKeyIfNotNull = "";
                var suffix = configurationName;
                var parentAssembly = swPart.GetParent();
    
                List<string> userBodyNames;
                hasAssemblyFeatures = ComponentHasAssemblyFeatures(swPart, out userBodyNames);

                // Without a parent the key has no prefix, which is logged at debug level.
                if (parentAssembly != null)
                {
                    string parentConfigurationName, parentInstanceKeyNotImportant;
                    bool hasParentAssemblyFeatures;
                    parentInstanceKeyIfNotNull = GetAssemblyCadInstanceKey(parentAssembly, out parentConfigurationName, out parentInstanceKeyNotImportant, out hasParentAssemblyFeatures) + "|";
                }
                else
                {
                    SWTranslator.logger.LogDebug("Part {Name2} has a null parent for configuration {ConfigName}", swPart.Name2, configurationName);
                }

                instanceKey = parentInstanceKeyIfNotNull + swPart.Name2;

                if (hasAssemblyFeatures)
                {
                    if (userBodyNames == null || userBodyNames.Count == 0)
                    {
                        suffix += "|EMPTIED";
                    }
                    else
                    {
                        userBodyNames.Sort();
                        suffix += ("|" + userBodyNames.Aggregate((a, e) => a + e));
                    }
                }

                instanceKey += ("|" + suffix);
            }

            else
            {
                SWTranslator.logger.LogDebug("SwPart {Name} has no ModelDoc", swPart.Name);
            }

            return instanceKey;

        }

        /// <summary>
        /// Builds an assembly or weldment occurrence's key the same way, recursing through
        /// ancestors, and returns dagCompKey: the configuration plus any assembly-feature suffix.
        /// dagCompKey is the configuration key in swModelDocToCadEntityMap, so occurrences
        /// differing only in placement share one CAD assembly, while differing body sets do not.
        /// Without a model document, all outputs stay empty.
        /// </summary>
        private static string GetAssemblyCadInstanceKey(IComponent2 swAssy, out string configurationName, out string dagCompKey, out bool hasAssemblyFeatures)
        {
            configurationName = string.Empty;
            dagCompKey = string.Empty;
            hasAssemblyFeatures = false;
            string instanceKey = "";

            if (swAssy.GetModelDoc2() is ModelDoc2)
            {
                configurationName = swAssy.ReferencedConfiguration;
                dagCompKey = configurationName;

                List<string> userBodyNames;
                hasAssemblyFeatures = ComponentHasAssemblyFeatures(swAssy, out userBodyNames);

                if (hasAssemblyFeatures)
                {

                    if (userBodyNames == null || userBodyNames.Count == 0)
                    {
                        dagCompKey += "|EMPTIED";
                    }
                    else
                    {
                        userBodyNames.Sort();
                        dagCompKey += ("|" + userBodyNames.Aggregate((a, e) => a + e));
                    }
                }

                // Parent keys are built recursively, so a key lists every ancestor assembly from
                // the top down.
                IComponent2 parentAssembly = swAssy.GetParent();
                string parentInstanceKeyIfNotNull = "";

                if (parentAssembly != null)
                {
                    string parentConfigurationName, parentInstanceKeyNotImportant;
                    bool isParentsParentAssembly;
                    parentInstanceKeyIfNotNull = GetAssemblyCadInstanceKey(parentAssembly, out parentConfigurationName, out parentInstanceKeyNotImportant, out isParentsParentAssembly) + "|";
                }
                SWTranslator.logger.Log(LogLevel.Debug, "parentAssembly of assembly " + swAssy.Name + " was null for  configuration " + configurationName);


                instanceKey = parentInstanceKeyIfNotNull + swAssy.Name2;

                instanceKey += ("|" + dagCompKey);
            }

            SWTranslator.logger.Log(LogLevel.Debug, "SwAssy " + swAssy.Name + " has no ModelDoc");
            return instanceKey;
        }

        /// <summary>
        /// Assemblies and weldment parts use the assembly key and other parts the part key,
        /// matching how each kind was registered when it was created.
        /// </summary>
        internal static string GetComponentCadInstanceKey(IComponent2 swComp, out bool hasAssemblyFeatures)
        {
            var swDoc = swComp.GetModelDoc2();
            if (swDoc is IAssemblyDoc || ((IPartDoc)swDoc).IsWeldment())
            {
                string configName;
                string dagNameNotUsed;

                return GetAssemblyCadInstanceKey(swComp, out configName, out dagNameNotUsed, out hasAssemblyFeatures);
            }
            return GetPartCadInstanceKey(swComp, out hasAssemblyFeatures);
        }

        /// <summary>
        /// Builds the id path to a component's occurrence: root assembly id, top-level instance id
        /// and its entity id, then an instance id and entity id per level down to the component.
        /// The top-level instance is found by the active document's file name. A null component, or
        /// one named like the document, gets just those three ids. Null is returned when the
        /// component cannot be found or a level has no instance. Bolt-1 in Sub-1 gives depth 7.
        /// </summary>
        internal static CadDocBreadCrumbPath GetCrumbPath(IComponent2 swComponent, IComponent2 swParentComponent)
        {
            IComponent2 componentInMainAssembly = swComponent;
            // With a parent given, the component is looked up by its path name inside the parent's
            // tree, as "parent/child".
            if (swParentComponent != null)
            {
                var parentName = swParentComponent.Name2 + "/" + swComponent.Name2;
                componentInMainAssembly = GetComponentInMainAssembly(swParentComponent, parentName);
            }

            var crumbPath = new CadDocBreadCrumbPath();
            crumbPath.AddId(cadDocument.GetProduct().RootAssembly.Id);

            var importedDocName = Path.GetFileNameWithoutExtension(SWTranslator.ActiveDocument.GetPathName());
            var instance = cadDocument.GetProduct().InstanceByName(importedDocName);
            crumbPath.AddId(instance.Id);
            crumbPath.AddId(instance.ReferencedEntity.Id);


            if (swComponent == null)
            {
                return crumbPath;
            }
            if (componentInMainAssembly == null)
            {
                return null;
            }
            if (swComponent.Name2 == importedDocName)
            {
                return crumbPath;
            }

            var occurrenceIds = new List<string>();

            // The walk stops below the root and at any ancestor that has no model document or is
            // suppressed; a missing key first triggers RepairIncompleteDag.
            for (var currentComponent = componentInMainAssembly;
                 currentComponent != null && !(currentComponent.IsRoot() || currentComponent.GetModelDoc2() == null || currentComponent.IsSuppressed());
                 currentComponent = currentComponent.GetParent())
            {
                bool hasAssemblyFeatures;
                var key = GetComponentCadInstanceKey(currentComponent, out hasAssemblyFeatures);
                ICadInstance inst;
                if (!instanceKeyToCadInstanceMap.TryGetValue(key, out inst))
                {
                    RepairIncompleteDag(currentComponent);
                }
                occurrenceIds.Add(key);
            }

            // Keys were gathered from the component upwards, so they are reversed to run from the
            // outermost level down.
            occurrenceIds.Reverse();

            foreach (var oid in occurrenceIds)
            {
                ICadInstance occurrence;
                // A key still missing after the repair makes the whole path null.
                if (!instanceKeyToCadInstanceMap.TryGetValue(oid, out occurrence))
                {
                    return null;
                }
                crumbPath.AddId(occurrence.Id);
                crumbPath.AddId(occurrence.ReferencedEntity.Id);
            }

            return crumbPath;
        }

        /// <summary>
        /// Shows the part's body of that name in the view once for each occurrence of the part; a
        /// part without such a body adds nothing.
        /// </summary>
        internal static void AddBodyOccurrenceToView(INamedView view, ICadPart cadPart, string bodyName)
        {
            var body = cadPart.BodyByName(bodyName);
            if (body == null)
            {
                return;
            }
            foreach (var occurrence in cadPart.Occurrences)
            {
                view.AddEntityToShow(new EntityIdFingerprint(
                    CoreEntityIdFactory.CreateCoreEntityId(body, occurrence)));
            }
        }

        /// <summary>
        /// Fills a named view from the SolidWorks 3D view and display state of the same name. A
        /// weldment part shows its whole occurrence. An assembly shows, for each registered
        /// descendant part, the bodies encoded in the last segments of its instance key. A part
        /// shows its occurrence and its configuration's body. Reference geometry is then shown or
        /// hidden by feature visibility and by the matching numeric display toggle. Nothing happens
        /// without a crumb path or a model document.
        /// </summary>
        internal static void AddComponentToView(INamedView namedView, IComponent2 swComponent, ICadDagComponent cadComponent)
        {
            var swComponentCrumbPath = GetCrumbPath(swComponent, null);
            var swModelDoc = swComponent.GetModelDoc2() as IModelDoc2;

            if (swComponentCrumbPath == null || swModelDoc == null)
            {
                return;
            }
            // Set Named views to component
            View3D view = swModelDoc.Extension.Get3DView(namedView.NonUniqueName);
            // The SolidWorks view and display state are applied before anything is read, and
            // feature visibility is checked after that.
            view.Activate(true);
            swModelDoc.ConfigurationManager.ActiveConfiguration.ApplyDisplayState(namedView.NonUniqueName);
            if (cadComponent is ICadAssembly)
            {
                if (swModelDoc is IPartDoc)
                {
                    namedView.AddEntityToShow(new TemporaryOccurrencesFingerprint(swComponentCrumbPath));
                }
                else
                {
                    // Key matching picks up the component's own key and all descendant keys,
                    // whether visible or not.
                    var instanceKeys = FindVisibleComponentInstanceKeys(swComponent);
                    namedView.RemoveEntityToShow(new TemporaryOccurrencesFingerprint(swComponentCrumbPath));
                    foreach (var instanceKey in instanceKeys)
                    {
                        var cadPart = instanceKeyToCadInstanceMap[instanceKey].ReferencedPart;

                        if (cadPart == null)
                        {
                            continue;
                        }

                        // The last key segment is the joined body names, "EMPTIED", or the
                        // configuration name; when body names follow, the segment before them is
                        // the configuration.
                        var lastParts = instanceKey.Split('|');
                        var lastSecondName = lastParts[lastParts.Length - 2];
                        var lastName = lastParts[lastParts.Length - 1];

                        // Keys ending in EMPTIED, and parts without bodies, add nothing.
                        if (lastName == "EMPTIED" || cadPart.Bodies == null)
                        {
                            continue;
                        }

                        foreach (var body in cadPart.Bodies)
                        {
                            // Matched names are cut out of the joined string: with a last segment
                            // of "AB" and bodies A and B, A leaves "B", then B leaves "" and the
                            // loop ends. For a key ending in the configuration, a body named after
                            // that configuration matches directly.
                            if (lastName.Contains(body.Name))
                            {
                                lastName = lastName.Replace(body.Name, "");
                                AddBodyOccurrenceToView(namedView, cadPart, body.Name);
                                if (string.IsNullOrEmpty(lastName))
                                {
                                    break;
                                }
                            }
                            else if (lastSecondName.Equals(body.Name))
                            {
                                AddBodyOccurrenceToView(namedView, cadPart, lastSecondName);
                            }
                        }
                    }
                }
            }
            else
            {
                var cadPart = cadComponent as ICadPart;
                if (cadPart != null)
                {
                    namedView.AddEntityToShow(new TemporaryOccurrencesFingerprint(swComponentCrumbPath));
                    AddBodyOccurrenceToView(namedView, cadPart, swModelDoc.ConfigurationManager.ActiveConfiguration.Name);
                }
                else
                {
                    SWTranslator.logger.LogDebug("cadComponent named {PublishedName} wasn't an assembly or a part?", cadComponent.PublishedName);
                }
            }

            // Geometry with no feature of the same name in the document is always shown; a visible
            // feature is shown only when the toggle for its type is on; a hidden one is removed.
            foreach (ICadSupplementalGeometry referenceGeometry in cadComponent.SupplementalGeometry)
            {
                var temporaryFingerprint = ((TemporarySupplementalGeometryFingerprint)referenceGeometry.TemporaryFingerprint).WithSpecifiedOccurrence(swComponentCrumbPath);

                var currentFeature = SWTranslator.GetFeatureByName(swModelDoc, referenceGeometry.PublishedName);
                if (currentFeature == null)
                {
                    namedView.AddEntityToShow(temporaryFingerprint);
                }
                else if (currentFeature.Visible == (int)swFeatureVisibility_e.swFeatureVisible_Yes)
                {
                    var currentFeatureType = currentFeature.GetTypeName2();
                    var addFeature = false;
                    switch (currentFeatureType)
                    {
                        case "RefPlane":
                            addFeature = swModelDoc.Extension.GetUserPreferenceToggle(5, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                            break;
 
                        case "RefAxis":
                            addFeature = swModelDoc.Extension.GetUserPreferenceToggle(4, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                            break;
                        
                        case "CoordSys":
                            addFeature = swModelDoc.Extension.GetUserPreferenceToggle(6, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                            break;
                        
                        case "RefPoint":
                            addFeature = swModelDoc.Extension.GetUserPreferenceToggle(2, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                            break;
                        case "CurveInFile":
                        case "3DSplineCurve":
                            addFeature = swModelDoc.Extension.GetUserPreferenceToggle(195, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                            break;
                    }
                    if (addFeature)
                    {
                        namedView.AddEntityToShow(temporaryFingerprint);
                    }
                }
                else
                {
                    namedView.RemoveEntityToShow(temporaryFingerprint);
                }
            }

            view.Deactivate();           
        }

        /// <summary>
        /// Adds to the component's views that match display states of the active configuration the
        /// occurrences and reference geometry visible in each state. The occurrence tree is rebuilt
        /// on every call, even when PMI import is excluded. The component's document is made active
        /// for the duration and restored in the finally block, and each view ends by applying the
        /// display state named DefaultView.
        /// </summary>
        private static void ProcessDisplayStates(IComponent2 swComponent, bool isTopLevel, ICadDagComponent cadComponent)
        {
            cadDocument.GetProduct().RebuildOccurrenceTree();

            if (importOptions.ImportPmiScope == EScope.Exclude || importOptions.ImportPmiScope == EScope.Require && !isTopLevel)
            {
                return;
            }

            IModelDoc2 swTempModelDoc = null;

            try
            {
                // A null component means the active document.
                var swCurrentModel = swComponent == null ? SWTranslator.ActiveDocument : swComponent.GetModelDoc2() as IModelDoc2;
                var activeConfiguration = swCurrentModel.ConfigurationManager.ActiveConfiguration;
                var configDisplayStates = activeConfiguration.GetDisplayStates() as string[];
                // Applying saved view desynchronizes the DAG display states.
                // This call returns false because some saved views aren't configuration specific.
                if (configDisplayStates == null || configDisplayStates.Length == 0)
                {
                    return;
                }
                // A view matches a display state by NonUniqueName, or by PublishedName when that
                // is null.
                var savedViewsToDisplay =
                    cadComponent.Views.Where(v => configDisplayStates.Contains(v.NonUniqueName ?? v.PublishedName));

                if (!savedViewsToDisplay.Any())
                {
                    return;
                }

                // A null return means the document was already active and nothing needs restoring.
                swTempModelDoc = ActivateSubComponentDocument(swCurrentModel);

                foreach (var cadView in savedViewsToDisplay)
                {
                    try
                    {
                        activeConfiguration.ApplyDisplayState(cadView.NonUniqueName ?? cadView.PublishedName);
                        var swComponentCrumbPath = GetCrumbPath(swComponent, null);
                        if (swComponentCrumbPath == null)
                        {
                            // This return leaves the whole method, so the remaining views are not
                            // processed either.
                            return;
                        }

                        if (cadComponent is ICadAssembly)
                        {
                            var visibleComponents = FindVisibleComponents(swComponent);
                            if (visibleComponents == null)
                            {
                                return;
                            }
                            // For assemblies, the whole-occurrence fingerprint is replaced by one
                            // per visible part component, plus that part's body named after the
                            // active configuration.
                            cadView.RemoveEntityToShow(new TemporaryOccurrencesFingerprint(swComponentCrumbPath));
                            foreach (IComponent2 child in visibleComponents)
                            {
                                var visibleCrumbPath = GetCrumbPath(child, null);
                                var childComponentModelDoc = child.GetModelDoc2();
                                // Only part components with a crumb path are shown; sub-assemblies
                                // appear through their parts.
                                if (visibleCrumbPath == null || !(childComponentModelDoc is IPartDoc))
                                {
                                    continue;
                                }

                                cadView.AddEntityToShow(new TemporaryOccurrencesFingerprint(visibleCrumbPath));
                                var dagComponent = GetCadDagComponent((IModelDoc2)childComponentModelDoc, activeConfiguration.Name);
                                if (dagComponent != null)
                                {
                                    var part = (ICadPart)dagComponent;
                                    if (part != null)
                                    {
                                        AddBodyOccurrenceToView(cadView, part, activeConfiguration.Name);
                                    }
                                    else
                                    {
                                        SWTranslator.logger.LogDebug("cadDagComponent {PublishedName} was an IPartDoc, but wasn't an ICadPart", dagComponent.PublishedName);
                                    }
                                }
                                else
                                {
                                    SWTranslator.logger.LogWarning("Unexpected null value for cadDagComponent, with visibleCrumbPath: {CrumbPath}", visibleCrumbPath);
                                }
                            }
                        }

                        foreach (ICadSupplementalGeometry referenceGeometry in cadComponent.SupplementalGeometry)
                        {
                            var temporaryFingerprint = ((TemporarySupplementalGeometryFingerprint)referenceGeometry.TemporaryFingerprint).WithSpecifiedOccurrence(swComponentCrumbPath);
                            // Reference geometry follows the feature's Visible flag after the
                            // display state is applied.
                            if (SWTranslator.GetFeatureByName(swCurrentModel, referenceGeometry.PublishedName).Visible == (int)swFeatureVisibility_e.swFeatureVisible_Yes)
                            {
                                cadView.AddEntityToShow(temporaryFingerprint);
                            }
                            else
                            {
                                cadView.RemoveEntityToShow(temporaryFingerprint);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        SWTranslator.logger.LogError(e, "Exception when processing display states.");
                    }
                    finally
                    {
                        // Applied after every view, even one that failed, so the next view starts
                        // from the same state.
                        activeConfiguration.ApplyDisplayState("DefaultView");
                    }
                }
            }
            catch (Exception e)
            {
                SWTranslator.logger.LogError(e, "Exception when processing document display states");
            }
            finally
            {
                if (swTempModelDoc != null)
                {
                    DeActivateSubComponentDocument(swTempModelDoc);
                }
            }
        }

        /// <summary>
        /// Builds an ExplodedView named view for an assembly's active configuration. The assembly
        /// is shown exploded and zoomed to fit, and the camera is taken from the active view. Each
        /// explode step's translation then becomes a placement for each moved component's
        /// occurrence. Steps with zero translation, and components that cannot be placed, are
        /// skipped with a warning. The finally block restores the active document and collapses the
        /// assembly.
        /// </summary>
        private static void ProcessExplodeView(IModelDoc2 swModelDoc, IComponent2 swComponent, ICadAssembly cadAssembly, bool isTopLevel)
        {
            IModelDoc2 swTempModelDoc = null;
            var swAssembly = swModelDoc as IAssemblyDoc;
            try
            {
                var activeConfiguration = swModelDoc.ConfigurationManager.ActiveConfiguration;
                var explodeStepCount = activeConfiguration.GetNumberOfExplodeSteps();

                // An assembly configuration without explode steps gets no exploded view.
                if (explodeStepCount == 0)
                {
                    return;
                }

                var swModelDocCrumbPath = GetCrumbPath(swComponent, null);
                if (swModelDocCrumbPath == null)
                {
                    return;
                }
                // The view starts by showing the assembly's whole occurrence.
                var namedView = cadDocument.GetProduct().CreateNamedView("ExplodedView", RenderMode.Shaded_With_Edges, SWTranslator.ImportActionId, cadAssembly);
                namedView.AddImportedAttributeValue("SolidWorks View Type", "Exploded View");
                namedView.AddEntityToShow(new TemporaryOccurrencesFingerprint(swModelDocCrumbPath));
                cadAssembly.AddView(namedView);

                // The assembly's document is activated so the explode and the zoom act on its
                // window.
                swTempModelDoc = ActivateSubComponentDocument(swModelDoc);
                swAssembly.ShowExploded(true);

                // Zoom to fit required for displaying annotation on GDTs on an exploded views
                swModelDoc.ViewZoomtofit2();

                double[] orientationData = (double[])(swModelDoc.ActiveView as IModelView).Orientation3.ArrayData;
                // No GDT box is passed and the full box is forced, so the camera frames the whole
                // document.
                AddCameraInformation(importOptions, orientationData, false, namedView, swModelDoc, null, null, true);
                for (int i = 0; i < explodeStepCount; ++i)
                {
                    var swExplodeStep = (IExplodeStep)activeConfiguration.GetExplodeStep(i);
                    var explodeComponentCount = swExplodeStep.GetNumOfComponents();
                    // Elements 9 to 11 of the step's transform hold the translation, and the same
                    // offset is applied to every component in the step.
                    var offsetData = (double[])swExplodeStep.GetComponentXform();

                    // A translation under 1e-06 on every axis counts as zero.
                    if (Math.Abs(offsetData[9] - 0.0) < 1e-06
                        && Math.Abs(offsetData[10] - 0.0) < 1e-06
                        && Math.Abs(offsetData[11] - 0.0) < 1e-06)
                    {
                        SWTranslator.logger.Log(LogLevel.Warning, "Exploded view for component " + swComponent.Name2 +
                            " might be incorrect since offset returned for explode step " + swExplodeStep.Name + " is zero. " +
                            "Please check whether this explode step is reusing subassembly explode steps or was created with " +
                            "option auto-space components after drag -- these options are not supported.");
                        continue;
                    }

                    for (var j = 0; j < explodeComponentCount; ++j)
                    {
                        var component = swExplodeStep.GetComponent(j) as IComponent2;
                        // The assembly component itself, when it appears in a step, is not placed.
                        if (component == null || SWTranslator.SolidWorksApp.IsSame(component, swComponent) == (int)swObjectEquality.swObjectSame)
                        {
                            SWTranslator.logger.Log(LogLevel.Warning, "Exploded view for component " + swComponent.Name2 +
                                " might be incorrect since there was an error adding component in explode step " + swExplodeStep.Name);
                            continue;
                        }

                        // Inside a sub-assembly, crumb paths are resolved relative to swComponent;
                        // at the top level they are resolved directly.
                        var crumbPath = GetCrumbPath(component, isTopLevel ? null : swComponent);
                        if (crumbPath == null)
                        {
                            SWTranslator.logger.Log(LogLevel.Warning, "Exploded view for component " + swComponent.Name2 +
                                " might be incorrect since there was an error adding component " + component.Name2 + " to explode step " + swExplodeStep.Name);
                            continue;
                        }
                        var componentCurrentToParent = new Matrix4x4();      /* map from component coords into parent coords */
                        if (!component.IsRoot()) /* Parent for root component is undefined ! */
                        {
                            componentCurrentToParent = GetTransform(component.Transform2.Inverse() as IMathTransform);
                        }
                        var componentTranslation = new Vector3d(offsetData[9], offsetData[10], offsetData[11]);
                        var newTransformOffset = componentCurrentToParent.TransformNormal(componentTranslation);

                        var transform = new Matrix4x4();                                              /*  component exploded to parent coord system */
                        transform.SetTranslate(newTransformOffset);

                        var fingerprint = new TemporaryOccurrencesFingerprint(crumbPath);
                        var placementInfo = namedView.GetPlacement(fingerprint);

                        // A component moved by several steps accumulates them: its existing
                        // placement is multiplied by each new translation.
                        if (placementInfo != null)
                        {
                            placementInfo.Placement.Set(placementInfo.Placement.Multiply(transform));
                        }
                        else
                        {
                            namedView.AddPlacement(fingerprint, new PlacementInfo(transform, new Matrix4x4(), new Matrix4x4(), new Matrix4x4()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SWTranslator.logger.Log(LogLevel.Warning, "Exception when processing exploded view in component " + swComponent.Name2 + ": " + e);
            }
            finally
            {
                if (swTempModelDoc != null)
                {
                    DeActivateSubComponentDocument(swTempModelDoc);
                }

                // Also runs when the method returned early, so the assembly always ends collapsed;
                // HandleAssemblyComponent and PopulateDag re-explode it afterwards if it was
                // exploded.
                swAssembly.ShowExploded(false);
            }
        }

        /// <summary>
        /// Only assembly documents get an exploded view, and the ImportPmiScope gate applies as it
        /// does for display states.
        /// </summary>
        private static void ProcessExplodeView(IComponent2 swComponent, bool isTopLevel, ICadAssembly cadAssembly)
        {
            var swModelDoc = swComponent.GetModelDoc2() as IModelDoc2;

            if (!(swModelDoc is IAssemblyDoc))
            {
                return;
            }

            if (importOptions.ImportPmiScope == EScope.Exclude || importOptions.ImportPmiScope == EScope.Require && !isTopLevel)
            {
                return;
            }

            ProcessExplodeView(swModelDoc, swComponent, cadAssembly, isTopLevel);
        }

        /// <summary>
        /// Returns the perpendicular distance from pt to the line through position along dir, as
        /// the distance times the sine of the angle. With position at the origin, dir (0, 0, -1)
        /// and pt (3, 0, -4), the distance is 5, the sine 3/5, and the result 3.
        /// </summary>
        private static double FitRadius(Vector3d dir, Vector3d position, Vector3d pt)
        {
            var distance = new Vector3d(pt.X - position.X, pt.Y - position.Y, pt.Z - position.Z);
            double angleRadians = CoreSWAnnotationsVizDataExtracter.Angle(dir, distance);
            double x = pt.X - position.X;
            double y = pt.Y - position.Y;
            double z = pt.Z - position.Z;
            double dis = Math.Sqrt(x * x + y * y + z * z);
            return dis * Math.Sin(angleRadians);
        }

        /// <summary>
        /// Saves selected table annotations of the active document as PDF files in the system
        /// temporary folder, named table1.pdf, table2.pdf and so on. Nothing runs unless a
        /// title-block or bill-of-materials PDF is requested. A failure on one table is logged as a
        /// warning and the loop goes on.
        /// </summary>
        private static void PublishPdfForTableAnnotations()
        {
            if (!importOptions.GeneratePdfForTitleBlock && !importOptions.GeneratePdfForBillOfMaterials)
            {
                return;
            }

            // Need a count because the title block may be in several annotations.
            int count = 0;

            var listOfTables = (object[])SWTranslator.ActiveDocument.Extension.GetAnnotations();
            foreach (IAnnotation swAnnotation in listOfTables)
            {
                // GetType here is the annotation's own method, which returns a type code that is
                // compared with swTableAnnotation.
                if (swAnnotation.GetType() != (int)swAnnotationType_e.swTableAnnotation)
                {
                    continue;
                }
                try
                {
                    // The selection is cleared and the table selected on its own before it is
                    // saved.
                    SWTranslator.ActiveDocument.ClearSelection2(true);
                    var table = (ITableAnnotation)swAnnotation.GetSpecificAnnotation();

                    swAnnotation.Select3(
                            false,
                            null 
                        );

                    // count rises for every table annotation, saved or not, so numbers can skip:
                    // if the first table is not saved, the second still becomes table2.pdf.
                    string pdfPath = Path.GetTempPath() + "table" + ++count + ".pdf";

                    // Table type 5 is saved only with GeneratePdfForTitleBlock, and type 2 only
                    // with GeneratePdfForBillOfMaterials; other types are never saved.
                    if (((table.Type == 5)
                            && importOptions.GeneratePdfForTitleBlock)
                        || ((table.Type == 2)
                            && importOptions.GeneratePdfForBillOfMaterials)
                        )
                    {
                        try
                        {
                            // A leftover file from an earlier run is removed first; a failed
                            // delete is ignored and SaveAsPDF is tried anyway.
                            File.Delete(pdfPath);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                        if (!table.SaveAsPDF(pdfPath))
                        {
                            SWTranslator.logger.Log(LogLevel.Warning, "Unable to generate PDF data for table.");
                        }
                    }
                }
                catch (Exception)
                {
                    SWTranslator.logger.Log(LogLevel.Warning, "An exception occurred when generating PDF data for table.");
                }
            }
        }

        /// <summary>
        /// Clears the visual representation of GDT annotations that lie far outside the part. A GDT
        /// is cleared when the distance from the part's center to its point, plus half its
        /// diagonal, exceeds 100000 times half the part's diagonal. A part diagonal of 0.2 sets a
        /// limit of 10000, so a GDT point 20000 away is emptied. Nothing is checked when the part
        /// box is empty.
        /// </summary>
        private static void NullifyInvalidGDT(ICadProduct product, List<ICadEntity> entitiesToVerify)
        {
            //A threshold for ratio: tallest_Diagonal/all_GDT_Diagonal
            double threshold = 100000;

            //Create bounding box for part
            BBox partBBox = product.BoundingBoxGeometryOnly;
            if (!partBBox.IsEmpty())
            {
                //Half of the part bounding box diagonal length
                double partLength = partBBox.DiagonalSize * 0.5;
                Vector3d partCenter = partBBox.Center();

                foreach (var entity in entitiesToVerify)
                {
                    var cadGdtAnnotation = entity as ICadGdtAnnotation;
                    if (cadGdtAnnotation != null)
                    {
                        Coords3f gdtCenter = new Coords3f();
                        float gdtDiagonal = 0.0f;
                        Coords3f gdtPoint = new Coords3f();

                        // Fills in the center, diagonal length and a point on the GDT; a GDT whose
                        // center and point are both at the origin is left alone.
                        cadGdtAnnotation.VisualRepresentation.GetCentroidLengthPointOn(ref gdtCenter, ref gdtDiagonal, ref gdtPoint);

                        //If center of the GDT is not origin it might not be present at all
                        if (gdtCenter.x != 0 || gdtCenter.y != 0 || gdtCenter.z != 0 || gdtPoint.x != 0 || gdtPoint.y != 0 || gdtPoint.z != 0)
                        {
                            Vector3d gdtPointCenter = new Vector3d(gdtPoint.x, gdtPoint.y, gdtPoint.z);

                            // The distance is measured from the part center to the GDT's point,
                            // not to its center.
                            double computedDistance = gdtPointCenter.Subtract(partCenter).Length() + (gdtDiagonal * 0.5);

                            if (computedDistance > threshold * partLength)
                            {
                                cadGdtAnnotation.VisualRepresentation = new Primitives();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one whole import, in order: options, load, resolve lightweight components, create
        /// the CAD document, record the highest id, publish table PDFs, read visibility toggles
        /// before PopulateDag needs them, build the DAG, process 3D annotation views, flush caches,
        /// then validate and append. Failures are logged as critical and rethrown, and the finally
        /// block clears the shared maps whether or not the import succeeded.
        /// </summary>
        internal static void DoImport()
        {
            try
            {
                // Apply requested import options for this round
                importOptions = SWTranslator.FormatServiceChannel.GetImportPreferences();

                LoadFile();
                if (SWTranslator.ActiveDocument == null)
                {
                    throw new ApplicationException("Could not load SolidWorks file.");
                }
                FullyResolveAssemblyComponents();
                SWTranslator.CreateCadDocument(out cadDocument, out ICadAssembly rootAssembly);
                var previousHighestId = cadDocument.HighestAllocatedId;

                PublishPdfForTableAnnotations();
                CheckReferenceGeometryVisibilityIn3DView();
                PopulateDag(rootAssembly);
                AnnotationDataImporter.ProcessAnnotationViews3D(SWTranslator.ActiveDocument, cadDocument, importOptions);
                CoreCacheManager.Instance.FlushCacheDocuments();
                // An import that yields no CAD part is treated as a failure.
                if (cadDocument.GetProduct().PartCount == 0)
                {
                    throw new ApplicationException("An error occurred when importing SolidWorks file.");
                }
                // Only entities with ids above the one recorded before the import are checked, so
                // entities already in the document are left alone.
                var newEntities = cadDocument.GetProduct().AllEntities
                                      .ToList()
                                      .Where(entity => entity.Id > previousHighestId)
                                      .ToList();

                NullifyInvalidGDT(cadDocument.GetProduct(), newEntities);

                // Append to exchange
                SWTranslator.FormatServiceChannel.AppendAssemblyToCadDocument(rootAssembly, cadDocument.HighestAllocatedId);
            }
            catch (Exception exc)
            {
                // The message and stack trace are logged before the exception is rethrown
                // unchanged.
                SWTranslator.logger.Log(LogLevel.Critical, "Exception " + exc.Message + " encountered during import step at:" + exc.StackTrace);
                throw;
            }
            finally
            {
                // Cleared so the next import starts without keys, parts or annotation records left
                // over from this one.
                instanceKeyToCadInstanceMap.Clear();
                cadPartIdToFaceNamesToIdsMap.Clear();
                swModelDocToCadEntityMap.Clear();
                nonSharedAssemblies.Clear();
                swModelDocToAssemblyAnnotationMap.Clear();
                swAnnotationToCadDocGdtMap.Clear();
                cadDocIdToGdtAttachmentMap.Clear();
                swModelDocIdToAssemblySyntheticAnnotationMap.Clear();
            }
        }
    }
}
