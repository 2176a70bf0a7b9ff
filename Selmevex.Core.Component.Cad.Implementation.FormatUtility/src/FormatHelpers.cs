/*
 * Builds altered copies of a CAD document for export, repairs assembly instancing after import,
 * and provides a few string, file and camera helpers. Each copy builder starts from
 * ShallowCopy(false) of the source product, changes the copy's assemblies, parts or instances, and
 * calls RebuildOccurrenceTree. Most then carry over named views, and some also carry over
 * occurrence override colors, animation sequences and process planning from the source. Collapsing
 * merges the transformed leaf meshes of an assembly sub-tree into one part, and color division
 * splits a multi-colored mesh part into one part per face color. CorrectInstancingOfAssemblies
 * ranks imported assemblies by altitude, points parent instances of structurally equivalent
 * assemblies at one kept assembly, and deletes the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.FormatUtility
{
    public static class FormatHelpers
    {
        /// <summary>
        /// Pairs an assembly with its altitude. An assembly holding only part instances has
        /// altitude 1, and each enclosing level adds one.
        /// </summary>
        public class AssemblyAltitude
        {
            public ICadAssembly assembly;
            public int altitude;
            public AssemblyAltitude(ICadAssembly ass, int alt)
            {
                assembly = ass;
                altitude = alt;
            }
        }

        public const string nxTranslatorName = "CoreNXOpenTranslator.exe";

        /// <summary>
        /// IsNXReadLicensed appends nxTranslatorName straight onto this path with no separator
        /// inserted, so the check only finds the executable if the root path already ends with one.
        /// </summary>
        public static string nxTranslatorExeLocation => CoreFileUtility.GetRootPath();
        
        /// <summary>
        /// Returns targetDistance times the sine of half the field of view. Math.Sin takes radians,
        /// so fieldOfView must be in radians. Example: distance 10 and fieldOfView π/3 give
        /// sin(π/6) = 0.5, so the result is 5.
        /// </summary>
        public static float CalcWindowSize(float targetDistance, float fieldOfView)
        {
            var angleSize = fieldOfView * 0.5;
            return (float)(targetDistance * Math.Sin(angleSize));
        }

        /// <summary>
        /// Only reads paths containing the JT_PROP_NAME marker whose segments are separated by the
        /// two-character text backslash-zero, and only when there are at least two non-empty
        /// segments. The name is the last segment's text before its first ".part" or, failing that,
        /// its first ".asm". The occurrence id is the text between its last ';' and last ':'.
        /// Example: last segment "bracket.part;12:3" gives "bracket" and occurrenceId 12.
        /// </summary>
        public static string GetPartNameFromJtkDesignGroupReferencePath(string jtkDesignGroupReferencePathAsString, out int occurrenceId)
        {
            var partName = "";
            // Stays -1 when no name is found; once a name is found, a non-numeric id makes
            // TryParse set it to 0.
            occurrenceId = -1;

            if (jtkDesignGroupReferencePathAsString.Contains("$$NGID<chain>=\"JT_PROP_NAME\""))
            {
                var splitter = new[] { "\\0" };

                var splitStr = jtkDesignGroupReferencePathAsString.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

                var count = splitStr.Length;

                if (count > 1)
                {
                    var lastTag = count - 1;
                    var index = splitStr[lastTag].IndexOf(".part");
                    // The index must be above zero, so a segment that starts with ".part" yields
                    // no name here and falls through to the ".asm" search.
                    if (index > 0)
                    {
                        partName = splitStr[lastTag].Substring(0, index);
                        var s = splitStr[lastTag].LastIndexOf(";");
                        var e = splitStr[lastTag].LastIndexOf(":");
                        int.TryParse(splitStr[lastTag].Substring(s + 1, e - s - 1), out occurrenceId);
                    }
                    else
                    {
                        index = splitStr[lastTag].IndexOf(".asm");
                        if (index > 0)
                        {
                            partName = splitStr[lastTag].Substring(0, index);
                            var s = splitStr[lastTag].LastIndexOf(";");
                            var e = splitStr[lastTag].LastIndexOf(":");
                            int.TryParse(splitStr[lastTag].Substring(s + 1, e - s - 1), out occurrenceId);
                        }
                    }
                }
            }
            // A fixed placeholder is returned instead of an empty string when nothing matched, so
            // callers always receive a non-empty name.
            if (string.IsNullOrEmpty(partName))
            {
                partName = "FailedToFindPartNameInReferencePath";
            }
            return partName;
        }

        /// <summary>
        /// Reads the third comma-separated field as an integer. A null or empty id gives 0, and an
        /// id with fewer than three fields gives -1. Split stops at three pieces, so further commas
        /// stay in the third piece, and Convert.ToInt32 then throws FormatException. Example:
        /// "a,b,42" returns 42.
        /// </summary>
        public static int GetCadIdFromPersistentId(string pid)
        {
            if (string.IsNullOrEmpty(pid))
            {
                return 0;
            }
            const int expectedSplits = 3;
            var pidSplit = pid.Split(new char [] { ',' }, expectedSplits);
            if (pidSplit.Length != expectedSplits)
            {
                return -1;
            }
            // Note: code wouldn't work if GetPersistentIdFromOccurrenceAndChildId were used but that's not used in any handler
            //  so far.  Therefore I'm choosing to convert from the occurrenceId here rather than create a GetCadIdFromOccurrenceId
            //  with similar code.  This avoids the need to understand how the path would be affected by having a childId as well
            //  as the occurrenceId.
            return Convert.ToInt32(pidSplit[2], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns copy of cadDocument that has all assemblies with CollapseOnExport property = true converted to parts
        /// </summary>
        /// <param name="cadDocument">the document being copied</param>
        /// <returns>the copy</returns>
        public static ICadDocument CopyAndCollapseAssemblies(ICadDocument cadDocument)
        {
            if (cadDocument == null)
            {
                return null;
            }
            
            // The source tree is rebuilt before its override color map is read, so the map
            // reflects the source's current occurrences.
            cadDocument.GetProduct().RebuildOccurrenceTree();
            var originalOverrideMap = cadDocument.GetProduct().GetOccurrenceOverrideColorMap();
            var copyDocument = cadDocument.GetProduct().ShallowCopy(false);

            var copyProduct = copyDocument.GetProduct();
            // ToArray fixes the list before the loop, because CollapseAssembly removes non-root
            // assemblies from the product while it runs.
            var assembliesToCollapse = copyProduct.Assemblies.Where(a => a.CollapseOnExport).ToArray();
            foreach (var assembly in assembliesToCollapse)
            {
                CollapseAssembly(copyDocument, assembly);
                assembly.CollapseOnExport = false;
            }

            // Runs on every part that has bodies, whether or not it sat under a collapsed
            // assembly.
            CollapsePartBodies(copyDocument);

            // Rebuilt after all structural changes; the legacy body ids, the override color map
            // and the view matching below all work on the copy's occurrences, so they must follow
            // it.
            copyProduct.RebuildOccurrenceTree();
            SupportLegacyStylePartsWithoutBodies(copyDocument, copyProduct);
            copyProduct.ApplyOccurrenceOverrideColorMap(originalOverrideMap);
            CopyUserDefinedViews(cadDocument, copyDocument);
            cadDocument.GetProduct().CopyAnimationSequencesForCollapse(copyDocument);
            // Process planning is replaced by a copy adjusted against the collapsed product.
            copyProduct.ProcessPlanning = copyProduct.ProcessPlanning.CopyAndFixupForCollapse(copyProduct);
            return copyDocument;
        }

        /// <summary>
        /// Every occurrence of a part with no bodies gets its own id from AllocateNewId, even when
        /// several occurrences share one part.
        /// </summary>
        private static void SupportLegacyStylePartsWithoutBodies(ICadDocument copyDocument, ICadProduct copyProduct)
        {
            // Iterate over old style parts (mesh not attached to suppComp) and add fake body occurrence ID to enable collapse.
            // The path to body is "<partocc>$supp:<bodyocc>$<childpartocc>$mesh", so needs to have the "supp" and "<bodyocc>" values appended
            var oldStylePartOccurrences = copyProduct.Occurrences.OfType<ICadPartOccurrence>().Where(o => o.ReferencedPart.BodiesCount == 0);
            foreach (var occ in oldStylePartOccurrences)
            {
                occ.BodyOccurrenceIdToSupportLegacyStylePartOccurrence = copyDocument.AllocateNewId();
            }
        }

        /// <summary>
        /// Replaces each part that has bodies with a deep copy whose bodies are merged into it,
        /// then points every non-deleted instance of the old part at the copy. The old part is not
        /// removed from the product; only instance references move.
        /// </summary>
        public static void CollapsePartBodies(ICadDocument cadDocument)
        {
            if (cadDocument == null)
            {
                return;
            }
            var multipleBodyParts = cadDocument.GetProduct().Parts.Where(a => a.BodiesCount > 0).ToArray();
            foreach (var part in multipleBodyParts)
            {
                var substitutePart = part.DeepCopy(cadDocument, false, part.Name, part.PublishedName, part.ActionId, true, true);
                substitutePart.CollapseBodiesToPart();
                var instances = cadDocument.GetProduct().Instances;
                foreach (var instance in instances)
                {
                    // Deleted instances keep referencing the original part.
                    if (!instance.IsDeleted && instance.ReferencedEntity.Equals(part))
                    {
                        instance.ReferencedEntity = substitutePart;
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same copy pattern as CopyAndCollapseAssemblies without changing structure.
        /// Only the root assembly's direct instances get the matrix multiplied into their
        /// transforms, which moves everything beneath them. The source tree is not rebuilt before
        /// its color map is read, and process planning is not carried over.
        /// </summary>
        public static ICadDocument CopyAndRotate90AboutX(ICadDocument cadDocument)
        {
            if (cadDocument == null)
            {
                return null;
            }
            var originalOverrideMap = cadDocument.GetProduct().GetOccurrenceOverrideColorMap();
            var copyDocument = cadDocument.GetProduct().ShallowCopy(false);

            var spinAxis = new Vector3d(1.0, 0, 0);
            var vectorToRotate = new Vector3d(0, 0, 1.0);
            var rotateAboutX = new Matrix4x4();
            rotateAboutX.SetRotations(spinAxis, vectorToRotate);

            foreach (var inst in copyDocument.GetProduct().RootAssembly.Instances)
            {
                inst.SetTransform(inst.Transform.Multiply(rotateAboutX));
            }
            // Rebuilt after the transform change, so the override colors and views are applied to
            // the rebuilt occurrences.
            copyDocument.GetProduct().RebuildOccurrenceTree();
            copyDocument.GetProduct().ApplyOccurrenceOverrideColorMap(originalOverrideMap);
            CopyUserDefinedViews(cadDocument, copyDocument);
            cadDocument.GetProduct().CopyAnimationSequencesForCollapse(copyDocument);
            return copyDocument;
        }

        /// <summary>
        /// A generic utility function to re-structure the ICadDocument in folders based on layer name
        /// for each occurrence.  This has not been used in any translator, so the functionality here is
        /// a start but not complete, e.g., fingerprints won't be updated, etc.
        /// </summary>
        /// <param name="cadDocument"></param>
        /// <returns></returns>
        public static ICadDocument CopyAndRestructureByLayer(ICadDocument cadDocument)
        {
            if (cadDocument == null)
            {
                return null;
            }
            // Flattens the copy. Every non-deleted part occurrence becomes a direct instance of a
            // per-layer folder assembly under the export root, placed with its fully resolved
            // transform so its position in space is unchanged.
            var copyDocument = cadDocument.GetProduct().ShallowCopy(false);
            var copyProduct = copyDocument.GetProduct();
            
            copyProduct.RebuildOccurrenceTree();
            // This snapshot is taken before the root's instances are cleared below, so the
            // occurrences to move, and their resolved transforms, come from the original
            // hierarchy.
            var occurrencesNotDeleted = new List<ICadComponentOccurrence>(copyProduct.OccurrencesNotDeleted);
            var rootAssy = copyProduct.RootAssembly;
            // RootComponentForExport is used when it is an assembly; otherwise the root assembly
            // is used. CreateNamedAssemblyFolder makes the same choice, so the folders land in the
            // assembly cleared here.
            var rootAssyExport = copyProduct.RootComponentForExport as ICadAssembly;
            if (rootAssyExport != null)
            {
                rootAssy = rootAssyExport;
            }
            rootAssy.ClearInstances();
            var layerNameAndAssemblies = new Dictionary<string, ICadAssembly>();
            // Only part occurrences are moved. Assembly occurrences add nothing, since the parts
            // under them arrive through their own occurrences.
            foreach (var occ in occurrencesNotDeleted)
            {
                // Found leaf node, move it to it's own layer folder
                if (occ as ICadPartOccurrence != null)
                {
                    var layerName = occ.Instance.ReferencedPart.Layer;
                    ICadAssembly layerAssy;
                    // A null or empty layer goes to a shared "Unassigned Layer" folder. Folders
                    // are created on first use and reused afterwards, keyed by the exact,
                    // case-sensitive layer name.
                    if (string.IsNullOrEmpty(layerName))
                    {
                        const string defaultLayer = "Unassigned Layer";
                        if (!layerNameAndAssemblies.ContainsKey(defaultLayer))
                        {
                            layerNameAndAssemblies.Add(defaultLayer, CreateNamedAssemblyFolder(copyProduct, defaultLayer));
                        }
                        layerAssy = layerNameAndAssemblies[defaultLayer];
                    }
                    else
                    {
                        if (!layerNameAndAssemblies.ContainsKey(layerName))
                        {
                            layerNameAndAssemblies.Add(layerName, CreateNamedAssemblyFolder(copyProduct, layerName));
                        }
                        layerAssy = layerNameAndAssemblies[layerName];
                    }
                    var instance = copyProduct.CreateCadInstance();
                    instance.ReferencedEntity = occ.Instance.ReferencedPart;
                    // Both the name and the published name take the source instance's published
                    // name.
                    instance.Name = instance.PublishedName = occ.Instance.PublishedName;
                    instance.SetTransform(occ.GetFullyResolvedTransform());
                    layerAssy.AddInstance(instance);
                }
            }
            copyDocument.GetProduct().RebuildOccurrenceTree();
            return copyDocument;
        }

        /// <summary>
        /// Adds a named folder under the same root CopyAndRestructureByLayer cleared: the export
        /// root when it is an assembly, otherwise the root assembly.
        /// </summary>
        private static ICadAssembly CreateNamedAssemblyFolder(ICadProduct product, string folderName)
        {
            var rootAssy = product.RootAssembly;
            var rootAssyExport = product.RootComponentForExport as ICadAssembly;
            if (rootAssyExport != null)
            {
                rootAssy = rootAssyExport;
            }
            return CreateNamedFolderAssembly(product, rootAssy, folderName);
        }

        /// <summary>
        /// Creates an empty assembly and an instance of it with the same name, adds that instance
        /// to parentAssembly without setting a transform, and returns the assembly so callers can
        /// add children to it.
        /// </summary>
        private static ICadAssembly CreateNamedFolderAssembly(ICadProduct product, ICadAssembly parentAssembly, string folderName)
        {
            var folderAssembly = product.CreateCadAssembly();
            folderAssembly.Name = folderAssembly.PublishedName = folderName;
            var instance = product.CreateCadInstance();
            instance.ReferencedEntity = folderAssembly;
            instance.Name = instance.PublishedName = folderName;
            parentAssembly.AddInstance(instance);
            return folderAssembly;
        }

        /// <summary>
        /// Deep copies each user-defined view of the source with its id kept, remaps its occurrence
        /// fingerprints to the copy's occurrences, and adds it to the copy. Both callers run this
        /// after rebuilding the copy's occurrence tree, which the matching relies on.
        /// </summary>
        private static void CopyUserDefinedViews(ICadDocument cadDocument, ICadDocument copyDocument)
        {
            var namedViews = cadDocument.GetProduct().UserDefinedViews;
            foreach (var namedView in namedViews)
            {
                var copyView = namedView.DeepCopyAndPreserveId(copyDocument);
                CopyCollapsedOccurrences(cadDocument, copyDocument, copyView);
                copyDocument.GetProduct().AddUserDefinedView(copyView);
            }
        }

        private static void CopyCollapsedOccurrences(ICadDocument cadDocument, ICadDocument copyDocument, INamedView copyView)
        {
            // Placement keys are merged with the shown entities into one list built before the
            // loop, so replacing fingerprints in the view does not change what is being iterated.
            var listOfThings = copyView.EntitiesToShow.ToList();
            listOfThings.AddRange(copyView.Placement.Select(kv => kv.Key));

            foreach (var thing in listOfThings)
            {
                // Don't need to deal with MarkupViews because their fingerprints are only points in space.
                if (thing as OccurrenceFingerprint != null)
                {
                    // The fingerprint is first resolved in the source product, then matched in the
                    // copy. If either step finds nothing, the view keeps its old fingerprint.
                    var originalOccurrence = cadDocument.GetProduct().FindOccurrenceByFingerprint(thing);
                    var newOccurrenceFingerprint = FindMatchingOccurrenceFpAndUpdatePlmId(copyDocument, originalOccurrence);
                    if (newOccurrenceFingerprint != null)
                    {
                        copyView.ReplaceCollapsedFingerprint(thing, newOccurrenceFingerprint);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a null input or when the copy has no matching occurrence; otherwise
        /// returns the copy occurrence's fingerprint.
        /// </summary>
        private static ICoreFingerprint FindMatchingOccurrenceFpAndUpdatePlmId(ICadDocument copyDocument, ICadComponentOccurrence originalOccurrence)
        {
            if (originalOccurrence == null) return null;

            var copyOccurrence = copyDocument.GetProduct().FindMatchingOccurrence(originalOccurrence);
            return copyOccurrence != null ? copyOccurrence.Fingerprint : null;
        }

        /// <summary>
        /// Replaces each instance of a divisible multi-colored part with one instance per face
        /// color, each referencing a new single-color part. Parts that yield no new parts keep
        /// their instances unchanged.
        /// </summary>
        public static ICadDocument CopyAndDivideMeshPartByColors(ICadDocument cadDocument)
        {
            if (cadDocument == null)
            {
                return null;
            }

            // Maps an original part id to the parts made from it. Only parts that produced at
            // least one new part get an entry.
            Dictionary<int, List<ICadPart>> idMap = new Dictionary<int, List<ICadPart>>();
            ICadDocument copyDocument = cadDocument.GetProduct().ShallowCopy(false);
            // Parts are copied into a list first because DivideMeshPartByColors calls
            // CreateCadPart on the same product while the loop runs.
            List<ICadPart> parts = new List<ICadPart>();
            parts.AddRange(copyDocument.GetProduct().Parts);
            foreach (var part in parts)
            {
                if (part.HasMultipleColors)
                {
                    var newParts = DivideMeshPartByColors(copyDocument, part);
                    if (newParts.Count > 0)
                    {
                        idMap.Add(part.Id, newParts);
                    }
                }
            }

            foreach (var assy in copyDocument.GetProduct().Assemblies)
            {
                // New instances are collected and added after the inner loop, so assy.Instances is
                // not changed while it is being enumerated.
                List<ICadInstance> newInstances = new List<ICadInstance>();
                foreach (var inst in assy.Instances)
                {
                    // Deleted instances and instances with no referenced part are skipped.
                    if (!inst.IsDeleted && inst.ReferencedPart != null && idMap.ContainsKey(inst.ReferencedPart.Id))
                    {
                        foreach (var inPart in idMap[inst.ReferencedPart.Id])
                        {
                            // Each new instance copies the published name and transform of the one
                            // it replaces, so the color pieces sit where the original part did.
                            var newInst = copyDocument.GetProduct().CreateCadInstance();
                            newInst.PublishedName = inst.PublishedName;
                            newInst.SetTransform(inst.Transform);
                            newInst.ReferencedEntity = inPart;
                            newInstances.Add(newInst);
                        }

                        // The original instance is flagged deleted rather than removed from the
                        // assembly.
                        inst.IsDeleted = true;
                    }
                }

                foreach (var instance in newInstances)
                {
                    assy.AddInstance(instance);
                }
            }

            copyDocument.GetProduct().RebuildOccurrenceTree();

            // Views here are deep copied without keeping ids or remapping occurrence fingerprints,
            // unlike CopyUserDefinedViews.
            var namedViews = cadDocument.GetProduct().UserDefinedViews;
            foreach (var namedView in namedViews)
            {
                var copyview = namedView.DeepCopy(copyDocument);
                copyDocument.GetProduct().AddUserDefinedView(copyview);
            }

            return copyDocument;
        }

        /// <summary>
        /// Splits one part's mesh into one new part per distinct face color, in the order the
        /// colors are first met. It returns an empty list, so the caller leaves the part alone,
        /// when the mesh was not generated as FormatSpecificProcessedMesh or has no faces.
        /// </summary>
        static List<ICadPart> DivideMeshPartByColors(ICadDocument cadDocument, ICadPart multiColoredPart)
        {
            List<ICadPart> newParts = new List<ICadPart>();
            List<IPartMesh> mesh = new List<IPartMesh>();
            if (multiColoredPart.GetSharableMesh().GetMeshControls().MeshGeneration != EMeshGeneration.FormatSpecificProcessedMesh)
            {
                return newParts;
            }

            IPartMesh myMesh = multiColoredPart.GetMesh();
            myMesh.BurnDefaultColorIntoMesh(multiColoredPart.DefaultColor);
            if (myMesh.FaceCount > 0)
            {
                var mapOfMeshes = new Dictionary<UInt32, IPartMesh>();
                foreach (var face in myMesh.TriStripFaceList)
                {
                    var color = multiColoredPart.GetFaceColor(face);
                    // Colors are keyed by their packed 32-bit value, and CopyByColor is called
                    // once per distinct key.
                    var id = color.ToUint32();
                    if (!mapOfMeshes.ContainsKey(id))
                    {
                        // copy mesh
                        var meshCopy = myMesh.CopyByColor(color);
                        mapOfMeshes.Add(id, meshCopy);
                        mesh.Add(meshCopy);
                    }
                }

                foreach (var newMesh in mesh)
                {
                    var newPart = NewClonedPart(cadDocument, multiColoredPart);
                    // Uses the same mesh controls and process key as BuildComboMeshPart. The cast
                    // requires the copy to be a concrete PartMesh, and double-sidedness comes from
                    // the source part's sharable mesh.
                    var controls = new MeshControls() { MeshGeneration = EMeshGeneration.FormatSpecificProcessedMesh };
                    var generationProcessKey = controls.MakeProcessKey(1e10);
                    newPart.SetMesh(generationProcessKey, (PartMesh)newMesh, controls, 0, multiColoredPart.GetSharableMesh().IsDoubleSided, 0);
                    newParts.Add(newPart);
                }
            }
            return newParts;
        }

        /// <summary>
        /// The new part gets only the source's published name; its name, default color and layer
        /// are not set here.
        /// </summary>
        static ICadPart NewClonedPart(ICadDocument cadDocument, ICadPart sourcePart)
        {
            var clonedPart = cadDocument.GetProduct().CreateCadPart();
            clonedPart.PublishedName = sourcePart.PublishedName;
            return clonedPart;
        }
        
        /// <summary>
        /// Replaces replaceAssembly with a single part built from its merged meshes. A non-root
        /// assembly is removed from the product first, and the part reuses its id. For the root
        /// assembly, the root stays and the part gets a new id.
        /// </summary>
        private static void CollapseAssembly(ICadDocument cadDocument, ICadAssembly replaceAssembly)
        {
            bool isRootAssembly = replaceAssembly.Equals(cadDocument.GetProduct().RootAssembly);

            if (!isRootAssembly)
            {
                cadDocument.GetProduct().RemoveAssembly(replaceAssembly);
            }
            var substitutePart = BuildComboMeshPart(replaceAssembly, cadDocument, !isRootAssembly);
            if (substitutePart != null)
            {
                substitutePart.ActionId = replaceAssembly.ActionId;
                // The bounding box comes from the assembly, not from the merged mesh.
                substitutePart.BBox = replaceAssembly.CalculateBoundingBox(true);
            }
            CopySuppGeomAndGdtFromAssyToPart(replaceAssembly, substitutePart);
            var instances = cadDocument.GetProduct().Instances;
            foreach (var instance in instances)
            {
                if (!instance.IsDeleted && instance.ReferencedEntity.Equals(replaceAssembly))
                {
                    instance.ReferencedEntity = substitutePart;
                }
            }
            // The root's existing instances are cleared and replaced by one instance of the part
            // with an identity transform, named after the root assembly.
            if (isRootAssembly)
            {
                var instance = cadDocument.GetProduct().CreateCadInstance();
                instance.ReferencedEntity = substitutePart;
                instance.SetTransform(new Matrix4x4());
                instance.Name = cadDocument.GetProduct().RootAssembly.Name;
                instance.PublishedName = cadDocument.GetProduct().RootAssembly.PublishedName;
                cadDocument.GetProduct().RootAssembly.ClearInstances();
                cadDocument.GetProduct().RootAssembly.AddInstance(instance);
            }
            if (substitutePart == null)
            {
                return;
            }

            // Imported attributes are copied before the assembly's deleted attribute ids are
            // applied, so attributes deleted on the assembly stay deleted on the part.
            substitutePart.CopyImportedAttributesFromComponent(replaceAssembly);

            // process any attributes that were deleted from the assembly
            foreach (var id in replaceAssembly.DeletedAttributeIds)
            {
                substitutePart.DeleteAttribute(id);
            }
        }

        /// <summary>
        /// Deep copies each supplemental geometry, GD&amp;T annotation and view of the assembly
        /// onto the part, with substitutePart as the new owner.
        /// </summary>
        private static void CopySuppGeomAndGdtFromAssyToPart(ICadAssembly replaceAssembly, ICadPart substitutePart)
        {
            foreach (var supp in replaceAssembly.SupplementalGeometry)
            {
                substitutePart.AddGeometry(supp.DeepCopy(substitutePart, true));
            }
            foreach (var gdt in replaceAssembly.GdtAnnotations)
            {
                substitutePart.AddGdt(gdt.DeepCopy(substitutePart));
            }
            foreach (var view in replaceAssembly.Views)
            {
                substitutePart.AddView(view.DeepCopy(substitutePart));
            }
        }

        /// <summary>
        /// Merges the whole sub-tree into one mesh, starting from an identity transform, and wraps
        /// it in a new single-sided part named after the assembly. Its default color is whatever
        /// BuildSuperMesh returns, and its layer is copied only when the assembly has one.
        /// </summary>
        private static ICadPart BuildComboMeshPart(ICadAssembly replaceAssembly, ICadDocument cadDocument, bool keepSameId)
        {
            IPartMesh partMesh = new PartMesh();
            var matrix = new Matrix4x4();
            var color = BuildSuperMesh(replaceAssembly, matrix, ref partMesh);
            var part = cadDocument.GetProduct().CreateCadPart(keepSameId ? (int?)replaceAssembly.Id : null);
            part.Name = replaceAssembly.Name;
            part.PublishedName = string.Copy(replaceAssembly.PublishedName);
            var controls = new MeshControls() { MeshGeneration = EMeshGeneration.FormatSpecificProcessedMesh };
            var generationProcessKey = controls.MakeProcessKey(1e10);
            part.SetMesh(generationProcessKey, (PartMesh)partMesh, controls, 0, false, 0);
            part.DefaultColor = color;
            if (replaceAssembly.Layer != null)
                part.Layer = string.Copy(replaceAssembly.Layer);
            return part;
        }

        /// <summary>
        /// Walks the tree depth first, multiplying each non-deleted instance's transform with the
        /// accumulated parent transform. Sub-assemblies recurse with that composite transform. Each
        /// part with a mesh contributes a copy of its mesh plus its bodies' meshes, with its color
        /// burned in and the transform applied, appended to outMesh. Parts whose GetMesh returns
        /// null are skipped, bodies included. Returns the color of the last instance processed, or
        /// grey 0.6 if none is.
        /// </summary>
        private static Color4f BuildSuperMesh(ICadAssembly assembly, Matrix4x4 resultantTransform,
            ref IPartMesh outMesh)
        {
            var childColor = new Color4f(.6f, .6f, .6f);
            foreach (var instance in assembly.Instances)
            {
                if (instance.IsDeleted)
                {
                    continue;
                }

                Matrix4x4 transform = new Matrix4x4();
                transform.Set(instance.Transform);
                var compositeTransform = transform.Multiply(resultantTransform);

                if (instance.ReferencedAssembly != null)
                {
                    childColor = BuildSuperMesh(instance.ReferencedAssembly, compositeTransform, ref outMesh);
                }
                else
                {
                    childColor = instance.ReferencedPart.DefaultColor;
                    var partMesh = instance.ReferencedPart.GetMesh();
                    if (partMesh != null)
                    {
                        IPartMesh childMesh = partMesh.Copy();
                        foreach (var body in instance.ReferencedPart.Bodies)
                        {
                            childMesh.Append(body.GetMesh());
                        }

                        childMesh.BurnDefaultColorIntoMesh(childColor);
                        childMesh.ApplyTransform(compositeTransform);
                        outMesh.Append(childMesh);
                    }
                }
            }

            // reset faceIDs
            int largestFaceId = outMesh.GetLargestFaceId();
            // Every face in outMesh is renumbered upward from the current largest id, not only the
            // faces this call added, and this repeats at each recursion level. Example: largest id
            // 7 and three faces give ids 8, 9 and 10.
            foreach (var face in outMesh.TriStripFaceList)
            {
                face.FacePid = ++largestFaceId;
            }

            return childColor;
        }

        /// <summary>
        /// Only direct children of the root whose ActionId equals importActionId are traversed, and
        /// only they and their direct child assemblies are listed. Example: root→A, A holds B
        /// (parts only) and C, C holds D (parts only); the list is (B,1), (C,2), (A,3), and D is
        /// absent.
        /// </summary>
        private static List<AssemblyAltitude> ConstructAssemblyAltitudes(ICadDocument cadDocument, int importActionId)
        {
            List<AssemblyAltitude> assemblyAltitudes = new List<AssemblyAltitude>();
            // find the altitudes of 'higher' level assemblies, because they depend on their children to exist first

            var rootAssembly = cadDocument.GetProduct().RootAssembly;
            foreach (var childInstance in rootAssembly.Instances)
            {
                if (childInstance.ReferencedAssembly != null)
                {
                    var childAssembly = childInstance.ReferencedAssembly;
                    if (childAssembly.ActionId == importActionId)
                    {
                        TraverseAssemblyAltitudes(childAssembly, ref assemblyAltitudes);
                    }
                }
            }
            return assemblyAltitudes;
        }

        /// <summary>
        /// Records each direct child assembly with its computed altitude, then the assembly itself
        /// at one above its highest child, or at 1 if it has none. A child is listed once per
        /// instance that references it.
        /// </summary>
        private static void TraverseAssemblyAltitudes(ICadAssembly assembly, ref List<AssemblyAltitude> assemblyAltitudes)
        {
            var highestAltitude = 0;
            foreach (var instance in assembly.Instances)
            {
                if (instance.ReferencedAssembly != null)
                {
                    var childAssembly = instance.ReferencedAssembly;
                    var childAltitude = GetAssemblyAltitude(childAssembly);

                    assemblyAltitudes.Add(new AssemblyAltitude(instance.ReferencedAssembly, childAltitude));

                    if (highestAltitude < childAltitude)
                    {
                        highestAltitude = childAltitude;
                    }
                }
            }
            assemblyAltitudes.Add(new AssemblyAltitude(assembly, highestAltitude + 1));
        }

        /// <summary>
        /// Returns 1 plus the largest altitude among referenced sub-assemblies, so an assembly
        /// without sub-assemblies is 1. Deleted instances are counted too.
        /// </summary>
        private static int GetAssemblyAltitude(ICadAssembly assembly)
        {
            int altitude = 0;
            foreach (var instance in assembly.Instances)
            {
                if (instance.ReferencedAssembly != null)
                {
                    var childAltitude = GetAssemblyAltitude(instance.ReferencedAssembly);
                    if (altitude < childAltitude)
                    {
                        altitude = childAltitude;
                    }
                }
            }
            return altitude + 1;
        }

        /// <summary>
        /// Merges structurally equivalent assemblies, walking altitudes from 1 upward. For each
        /// kept assembly, every other equivalent assembly in the product has its parent instance
        /// pointed at the keeper. Afterwards the duplicates' instances and the duplicates
        /// themselves are removed, and the tree is rebuilt.
        /// </summary>
        public static void CorrectInstancingOfAssemblies(ICadDocument cadDocument, int importActionId)
        {
            if (cadDocument == null)
            {
                return;
            }
            var assemblyAltitudes = ConstructAssemblyAltitudes(cadDocument, importActionId);

            // find the highest altitude
            int highestAltitude = 0;
            foreach (var aa in assemblyAltitudes)
            {
                if (highestAltitude < aa.altitude)
                {
                    highestAltitude = aa.altitude;
                }
            }

            // the altitude of 0 is a part, so start at one to find the first level of
            // assemblies
            var removedAssemblies = new List<ICadAssembly>();
            for (int i = 1; i <= highestAltitude; i++)
            {
                var assembliesAtAltitude = FindAssembliesAtAltitude(assemblyAltitudes, i);
                foreach (var assembly in assembliesAtAltitude)
                {
                    // An assembly already taken as a duplicate is never used as a keeper, so it
                    // cannot in turn redirect the assembly that replaced it.
                    if (removedAssemblies.Contains(assembly))
                    {
                        continue;
                    }
                    var duplicateAssemblies = FindDuplicateAssemblies(assembly, cadDocument, assembliesAtAltitude);
                    if (duplicateAssemblies.Count > 0)
                    {
                        foreach (var duplicateAssembly in duplicateAssemblies)
                        {
                            removedAssemblies.Add(duplicateAssembly);
                            // FindParentInstance returns the first instance that references the
                            // duplicate, so that one instance is redirected, including its
                            // OriginalReferencedEntity.
                            var parentInstance = FindParentInstance(cadDocument, duplicateAssembly);
                            parentInstance.ReferencedEntity = assembly;
                            parentInstance.OriginalReferencedEntity = assembly;
                        }
                    }
                }
            }

            // Removal waits until every redirect is done, so FindParentInstance still finds each
            // duplicate's parent during the loop.
            foreach (var duplicateAssembly in removedAssemblies)
            {
                foreach (var inst in duplicateAssembly.Instances)
                {
                    cadDocument.GetProduct().RemoveInstance(inst);
                }
                cadDocument.GetProduct().RemoveAssembly(duplicateAssembly);
            }

            cadDocument.GetProduct().RebuildOccurrenceTree();
        }

        /// <summary>
        /// Scans every assembly's instances for one whose referenced assembly has targetAssy's Id,
        /// and returns the first match. Throws when no instance references it.
        /// </summary>
        static ICadInstance FindParentInstance(ICadDocument cadDocument, ICadAssembly targetAssy)
        {
            foreach (var parentAssy in cadDocument.GetProduct().Assemblies)
            {
                foreach (var inst in parentAssy.Instances)
                {
                    if (inst.ReferencedAssembly != null && inst.ReferencedAssembly.Id == targetAssy.Id)
                    {
                        return inst;
                    }
                }
            }
            throw new Exception("Unreferenced assembly " + targetAssy.PublishedName);
        }

        /// <summary>
        /// Searches every assembly in the product, not only those at the current altitude.
        /// </summary>
        static List<ICadAssembly> FindDuplicateAssemblies(ICadAssembly assembly, ICadDocument cadDocument,
            List<ICadAssembly> assemblies)
        {
            var duplicateAssemblies = new List<ICadAssembly>();
            foreach (var env in cadDocument.GetProduct().Assemblies)
            {
                if (EquivalentAssemblies(assembly, env))
                {
                    duplicateAssemblies.Add(env);
                }
            }
            return duplicateAssemblies;
        }

        /// <summary>
        /// Two assemblies are equivalent when they have different Ids, the same Name, the same
        /// instance count, and the same referenced entity name at each instance position in
        /// enumeration order. Transforms and deleted flags are not compared, and order matters:
        /// children named [X, Y] and [Y, X] do not match.
        /// </summary>
        static bool EquivalentAssemblies(ICadAssembly assy1, ICadAssembly assy2)
        {
            // equal assemblies already are removed from the hierarchy because of the 
            // iteration of the IHS
            if (assy1.Id == assy2.Id)
            {
                // A matching Id returns false, so an assembly is never reported as its own
                // duplicate.
                return false;
            }

            if (assy1.Name != assy2.Name)
            {
                return false;
            }
            if (assy1.InstanceCount != assy2.InstanceCount)
            {
                return false;
            }
            for (int i = 0; i < assy1.InstanceCount; i++)
            {
                if (assy1.Instances.ToList()[i].ReferencedEntity.Name !=
                    assy2.Instances.ToList()[i].ReferencedEntity.Name)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the distinct assemblies at the given altitude in first-seen order, since the
        /// altitude list can hold repeats.
        /// </summary>
        static List<ICadAssembly> FindAssembliesAtAltitude(List<AssemblyAltitude> assemblyAltitudes, int altitude)
        {
            var assemblies = new List<ICadAssembly>();
            foreach (var aa in assemblyAltitudes)
            {
                if (altitude == aa.altitude)
                {
                    if (!assemblies.Contains(aa.assembly))
                    {
                        assemblies.Add(aa.assembly);
                    }
                }
            }
            return assemblies;
        }

        /// <summary>
        /// Finds files beside fileName with the same base name, one of the given extensions and a
        /// numeric suffix, and returns the path with the highest number. Example: if
        /// "bracket.prt.3" exists, the pattern is ".prt*", and the folder has bracket.prt.1, .3 and
        /// .5, the result is bracket.prt.5. A null pattern list gives "", and a directory that does
        /// not exist returns fileName unchanged.
        /// </summary>
        public static string GetLatestProEVersion(string fileName, IEnumerable<string> extensionsStar)
        {
            if (extensionsStar == null)
            {
                return "";
            }
            var dir = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(dir))
            {
                return fileName;
            }
            var file = Path.GetFileName(fileName);
            int version;
            // The input's own version is its last extension read as an integer, or 0 when that is
            // not numeric.
            if (!int.TryParse(Path.GetExtension(fileName).TrimStart('.'), out version))
            {
                version = 0;
            }
            var foundFile = fileName;
            // Each pattern restarts from the input's own version, so a later pattern that finds
            // any newer file overrides an earlier pattern's pick.
            foreach (var star in extensionsStar)
            {
                // The trailing '*' is stripped and the rest upper-cased. Its last occurrence in
                // the upper-cased file name marks where the base name ends, while the base itself
                // keeps its original case.
                var ext = star.TrimEnd('*');
                if (!string.IsNullOrEmpty(ext))
                {
                    ext = ext.ToUpperInvariant();
                }
                var upperFile = file.ToUpperInvariant();
                if (!string.IsNullOrEmpty(upperFile))
                {
                    var extstart = upperFile.LastIndexOf(ext, StringComparison.InvariantCulture);
                    if (extstart >= 0)
                    {
                        var base_name = file.Substring(0, extstart);
                        var res = Directory.GetFiles(dir, base_name + ext + "*", SearchOption.TopDirectoryOnly);
                        // The input competes only when it exists on disk; otherwise any numeric
                        // candidate, even 0, beats -1.
                        var highestVersion = -1;
                        if (File.Exists(fileName))
                        {
                            highestVersion = version;
                        }
                        foreach (var candidateFileName in res)
                        {
                            int candidateVersion;
                            if (int.TryParse(Path.GetExtension(candidateFileName).TrimStart('.'), out candidateVersion))
                            {
                                // The comparison is strictly greater, so on equal versions the
                                // earlier pick is kept.
                                if (candidateVersion > highestVersion)
                                {
                                    highestVersion = candidateVersion;
                                    foundFile = candidateFileName;
                                }
                            }
                        }
                    }
                }
            }
            return foundFile;
        }

        /// <summary>
        /// Returns true when the translator executable exists at the root path; only the file's
        /// presence is checked.
        /// </summary>
        public static bool IsNXReadLicensed()
        {
            return File.Exists(nxTranslatorExeLocation + nxTranslatorName);
        }
    }
}
