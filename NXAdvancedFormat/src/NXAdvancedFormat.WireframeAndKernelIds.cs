/*
 * Turns parsed wireframe records into supplemental geometry on parts, enriches PMI annotations
 * with names, attributes and refined types, and maps face and edge ids to kernel persistent ids.
 * BindWireFrameGeometry checks each record against the product's geometry-only bounding box. It
 * creates one point geometry per point and merges curves that share a groupId into one primitives
 * object, which becomes a single curve geometry; every result goes into the supplemental-geometry
 * cache. BuildPmiAttributes reads cadIdToPmiMap, entityIdToOriginalName and pmiAttributesMap. The
 * kernel lookups build each part's kernel part once and cache per-part id maps in
 * PartToKnownFacePids or PartToKnownEdgePids, and the GetSpecific helpers then pick the requested
 * ids from those maps.
 */
using Selmevex.Core.Component.Cad.Implementation.Toolkits;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Metadata;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Component.Cad.Implementation.Formats {
    public partial class NXAdvancedFormat : CadFileFormat, INXAdvancedFormatService {
        /// <summary>
        /// Creates a datum-point geometry on the part from the first three values of points, names
        /// it after cadId and caches it under groupId and cadId. Callers must supply at least three
        /// values; any values after the third are ignored.
        /// </summary>
        private void CreatePoint( ICadDagComponent cadDagComponent, UInt32 groupId, UInt32 cadId, double[] points, Dictionary<string, string> cfw) {
            ICadSupplementalGeometry newCadPoint = cadDagComponent.CreateCadGeometry(cadId.ToString(CultureInfo.InvariantCulture), SupplementalGeometryType.PointVertex);
            newCadPoint.Name = newCadPoint.PublishedName = "Point_" + cadId.ToString();
            newCadPoint.CreateDatumPoint(new Vector3d(points[0], points[1], points[2]));
            cadDagComponent.AddGeometry(newCadPoint);
            AddSupplementalGeometryToCache(groupId, cadId, newCadPoint);
        }

        /// <summary>
        /// Appends one polyline group for a single curve to a primitives object that other curves
        /// of the same group may share. The group carries cadId together with the colour, font and
        /// width read from cfw, so each curve keeps its own styling inside the shared object.
        /// </summary>
        private void AddCurveGeometryToPrimitives( ICadDagComponent cadDagComponent, IPrimitives primitives, UInt32 groupId, UInt32 cadId, double[] points, Dictionary<string, string> cfw) {
            AssignColorFontWidthToPrimitiveGroup(cfw, out Color4f color, out LineFont font, out float width);

            PrimitiveGroup group = new PrimitiveGroup(PrimitiveType.Polyline, color, GroupType.Curve, (int)cadId, width, font);
            primitives.AddPrimitiveGroup(group);

            List<int> indexList = new List<int>();
            primitives.AddVertexIndexList(group, indexList);

            // Each pass reads three values, since C# evaluates the i++ arguments left to right,
            // and adds one vertex, narrowing doubles to float. A length of 6 gives two vertices
            // and two indices. The length must be a multiple of 3 or the last pass reads past the
            // end, so callers check it with CurveIsNotCorrupt first.
            for (int i = 0; i < points.Length;) {
                indexList.Add(primitives.AddVertex((float)points[i++], (float)points[i++], (float)points[i++]));
            }
        }

        /// <summary>
        /// Rejects a point whose distance from the box centre is more than 10000 half-diagonals.
        /// For a box with diagonal 2 the half-diagonal is 1, so a point 5000 away passes and one
        /// 20000 away fails. With a zero-size box, any point off the centre gives an infinite ratio
        /// and fails, while a point exactly at the centre gives NaN, which fails the comparison and
        /// is therefore accepted.
        /// </summary>
        private bool PointIsNotCorrupt(Vector3d point, BBox bbox) {
            double diagDiv2 = bbox.DiagonalSize / 2.0;
            double howFarAway = point.DistanceBetween(bbox.Center());
            if (howFarAway / diagDiv2 > 10000.0) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires at least one full xyz triple and no leftover values, and every point must pass
        /// PointIsNotCorrupt; one outlier rejects the whole curve.
        /// </summary>
        private bool CurveIsNotCorrupt( double[] points, BBox bbox) {
            if (points.Length < 3) return false;
            if (points.Length % 3 != 0) return false;
            for (int i = 0; i < points.Length; i += 3) {
                if (!PointIsNotCorrupt(new Vector3d(points[i], points[i + 1], points[i + 2]), bbox)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For each component that has an instance in cadIdToInstancesMap, replaces that part's
        /// point and curve supplemental geometry with the geometry rebuilt from its wireframe
        /// records. Components without an instance, or without a resolvable part, are skipped
        /// without logging.
        /// </summary>
        private void BindWireFrameGeometry( ICadDocument cadDocument, int highestPartId) {
            using (logger.BeginScope("BindWireFrameGeometry")) {
                if (componentIdToWireFrameGeometryMap == null) {
                    logger.Log(LogLevel.Warning, "null componentIdToWireFrameGeometryMap");
                    return;
                }
                foreach (var keyvalue in componentIdToWireFrameGeometryMap) {
                    var componentId = keyvalue.Key;
                    ICadInstance inst;
                    if (cadIdToInstancesMap.TryGetValue(componentId, out inst)) {
                        // The instance's referenced assembly is used when present, and
                        // GetAssociatedCadPart is the fallback only when it is null.
                        ICadDagComponent cadPart = ((ICadDagComponent)inst.ReferencedAssembly ?? GetAssociatedCadPart(cadDocument, highestPartId, componentId));
                        if (cadPart == null) {
                            continue;
                        }

                        // First, delete any existing wireframe
                        foreach (var curveGeometry in cadPart.SupplementalGeometry.ToArray()) {
                            // Only PointVertex and Curve geometry is removed; other supplemental
                            // types stay. The loop walks a ToArray snapshot, so removing items
                            // does not change the sequence being enumerated.
                            if (curveGeometry.SupplementalGeometryType == SupplementalGeometryType.PointVertex || curveGeometry.SupplementalGeometryType == SupplementalGeometryType.Curve) {
                                cadPart.RemoveSupplementalGeometry(curveGeometry);
                            }
                        }

                        var listOfWireFrameInformation = keyvalue.Value;
                        // Scoped to one component, so curves with equal groupIds merge within this
                        // part but never across parts.
                        Dictionary<uint, IPrimitives> groupIdToPrimitivesMap = new Dictionary<uint, IPrimitives>();

                        foreach (var wireFrameGeometryInformation in listOfWireFrameInformation) {
                            UInt32 groupId = wireFrameGeometryInformation.groupId;
                            UInt32 cadId = wireFrameGeometryInformation.cadId;
                            var color = wireFrameGeometryInformation.cfw;

                            switch (wireFrameGeometryInformation.nxEntityType) {
                                case NXEntityType.Point:
                                    // Both points and curves are tested against the bounding box
                                    // of the whole product, not of this part; records that fail
                                    // are dropped silently.
                                    if (PointIsNotCorrupt(new Vector3d(wireFrameGeometryInformation.points[0], wireFrameGeometryInformation.points[1], wireFrameGeometryInformation.points[2]), cadDocument.GetProduct().BoundingBoxGeometryOnly)) {
                                        // cadId is passed as the group id as well, so each point
                                        // is cached under its own id on both keys.
                                        CreatePoint(cadPart, cadId, cadId, wireFrameGeometryInformation.points, color);
                                    }
                                    break;
                                case NXEntityType.Curve:
                                    if (CurveIsNotCorrupt(wireFrameGeometryInformation.points, cadDocument.GetProduct().BoundingBoxGeometryOnly)) {
                                        IPrimitives primitives;
                                        // The first valid curve of a group creates its primitives
                                        // object, and later curves of that group append further
                                        // polyline groups to it.
                                        if (!groupIdToPrimitivesMap.TryGetValue(groupId, out primitives)) {
                                            primitives = new Primitives() { ObjectType = ObjectType.Primitive };
                                            groupIdToPrimitivesMap.Add(groupId, primitives);
                                        }
                                        AddCurveGeometryToPrimitives(cadPart, primitives, groupId, cadId, wireFrameGeometryInformation.points, color);
                                    }
                                    break;
                            }
                        }

                        Dictionary<string, HashSet<NXViewHideShowInfo>> viewToViewHideShowInfoMap = null;
                        this.componentToViewsMap.TryGetValue(keyvalue.Key, out viewToViewHideShowInfoMap);
                        logger.Log(LogLevel.Debug, "handling groupIdToPrimitivesMap");
                        foreach (var kvp in groupIdToPrimitivesMap) {
                            UInt32 groupId = kvp.Key;
                            logger.Log(LogLevel.Debug, "considering groupId:" + groupId.ToString());
                            var primitives = kvp.Value;
                            // Runs only after every curve of the group has been added, so
                            // compression sees the complete group. It produces one curve geometry
                            // per group, with id and name derived from groupId.
                            primitives.Compress();
                            var curveGeometry = cadPart.CreateCadGeometry(groupId.ToString(CultureInfo.InvariantCulture), SupplementalGeometryType.Curve);
                            curveGeometry.Name = curveGeometry.PublishedName = "CurveGroup_" + groupId.ToString();
                            // This cast holds for every entry, because the map only ever receives
                            // objects created as Primitives above.
                            curveGeometry.VisualRepresentation = (Primitives)primitives;
                            cadPart.AddGeometry(curveGeometry);

                            // Curve groups are cached with groupId on both keys, the same pattern
                            // as points use with cadId.
                            AddSupplementalGeometryToCache(groupId, groupId, curveGeometry);
                        }
                    }
                }
                logger.Log(LogLevel.Debug, "successful exit of BindWireFrameGeometry");
            }
        }

        /// <summary>
        /// Does nothing at all when pmiAttributesMap is null, not even the attribute cleanup.
        /// Otherwise it first strips undesired imported attributes from every GDT annotation of the
        /// product. It then works through each annotation listed in cadIdToPmiMap, renaming it,
        /// stamping a stable id, copying its attributes and refining its type.
        /// </summary>
        private void BuildPmiAttributes(ICadDocument cadDocument) {
            using (logger.BeginScope("BuildPmiAttributes")) {
                if (this.pmiAttributesMap == null) {
                    return;
                }

                if (cadDocument.GetProduct().GdtAnnotations.Any()) {
                    foreach (ICadGdtAnnotation gdt in cadDocument.GetProduct().GdtAnnotations) {
                        logger.Log(LogLevel.Debug, "Clearing undesired imported attributes");
                        // The clean-control-characters option is passed through, so this cleanup
                        // follows the same setting as the attribute copy further down.
                        gdt.ClearUndesiredImportedAttributes(this.nxAdvancedImportOptions.CleanControlCharactersFromAttributes);
                    }
                }
                logger.Log(LogLevel.Debug, "undesired attributes have been removed");

                if (cadIdToPmiMap.Count < 1) return;
                logger.Log(LogLevel.Debug, "looking at annotations and related attributes");
                foreach (KeyValuePair<uint, List<ICadGdtAnnotation>> kvp1 in cadIdToPmiMap) {
                    uint pmiId = kvp1.Key;
                    logger.Log(LogLevel.Debug, "pmiId: " + pmiId.ToString());
                    List<ICadGdtAnnotation> cadGdtAnnotations = kvp1.Value;
                    if (cadGdtAnnotations == null || cadGdtAnnotations.Count < 1) {
                        continue;
                    }
                    foreach (ICadGdtAnnotation CadGdtAnnotation in cadGdtAnnotations) {
                        // The scope wraps the whole try/catch. An exception in one annotation is
                        // logged and the loop continues with the next annotation.
                        using (logger.BeginScope("examining gdt: " + CadGdtAnnotation.Name))
                        try {
                            // IDSYMBOL annotations take their original name; others get the original text appended
                            string rawTextContent;
                            // Renaming happens only when pmiId has an original-name entry. An
                            // annotation named Note with raw text ABC becomes Note "ABC" (with the
                            // quotes) and gains the Description and name attributes. An IDSYMBOL
                            // annotation takes the raw text as its name, and empty raw text leaves
                            // the name unchanged.
                            if (entityIdToOriginalName != null && entityIdToOriginalName.Count > 0 && entityIdToOriginalName.TryGetValue(pmiId, out rawTextContent)) {
                                string cleanedName;
                                if (CadGdtAnnotation.Name == "IDSYMBOL") {
                                    cleanedName = rawTextContent;
                                } else {
                                    if (string.IsNullOrEmpty(rawTextContent)) {
                                        cleanedName = CadGdtAnnotation.Name;
                                    } else {
                                        cleanedName = CadGdtAnnotation.Name + " \"" + rawTextContent + "\"";
                                        CadGdtAnnotation.AddImportedAttributeValue("Description", cleanedName);
                                        CadGdtAnnotation.AddImportedAttributeValue("nameComponents.displayName", rawTextContent);
                                        CadGdtAnnotation.AddImportedAttributeValue("nameComponents.name", rawTextContent);
                                    }
                                }
                                // Added in every branch that found an original name, so such
                                // annotations carry pmiId as a stable identifier even when their
                                // name is unchanged.
                                CadGdtAnnotation.AddImportedAttributeValue("__CAD_STABLE_UID", pmiId);
                                CadGdtAnnotation.Name = cleanedName;

                            }
                            logger.Log(LogLevel.Debug, "correctedName: " + CadGdtAnnotation.Name);


                            // Now we handle PmiAttributes
                            /* pmiAttributesMap is stored off pmiTag */
                            Dictionary<string, string> attributesList = null;
                            // An id with an empty attribute list skips the rest of this
                            // annotation, including the type refinement. The continue moves on to
                            // the next annotation in the same list.
                            if (this.pmiAttributesMap != null && pmiAttributesMap.Count > 0 && this.pmiAttributesMap.TryGetValue(pmiId, out attributesList)) {
                                if (attributesList == null || attributesList.Count < 1) {
                                    continue;
                                }

                                logger.Log(LogLevel.Debug, "for pmiId: " + pmiId.ToString() + ", attributesList had " + attributesList.Count.ToString() + " entries");
                                foreach (var pair in attributesList) {
                                    string originalValue = pair.Value;
                                    // All pairs are copied, including any pmiType entry itself.
                                    // Cleaning casts the annotation to CadDocEntity; if that cast
                                    // fails, the exception is logged by the catch below and the
                                    // remaining pairs for this annotation are not added.
                                    if (this.nxAdvancedImportOptions.CleanControlCharactersFromAttributes) {
                                        logger.Log(LogLevel.Debug, "cleaning pair (" + pair.Key + ", " + pair.Value + ") ");
                                        string cleanedString = ((CadDocEntity)CadGdtAnnotation).RemoveTypesettingCharactersFromString(originalValue);
                                        logger.Log(LogLevel.Debug, "    cleaned value: " + cleanedString);

                                        CadGdtAnnotation.AddImportedAttributeValue(pair.Key, cleanedString);
                                        logger.Log(LogLevel.Debug, "importedAttribute (" + pair.Key + ", " + cleanedString + ") added to gdt");
                                    } else {
                                        logger.Log(LogLevel.Debug, "keeping original attribute value");
                                        CadGdtAnnotation.AddImportedAttributeValue(pair.Key, originalValue);
                                    }
                                }

                                // check generic pmiType
                                // if GdtType is generic and we find a fingerprint of a known type, we redefine it. 
                                string pmiType;
                                // Runs only for annotations still typed GenericPmiObject and only
                                // after their attributes have been copied. Six pmiType strings map
                                // to specific types, and any other value leaves the annotation
                                // generic.
                                if (CadGdtAnnotation.GdtType == GdtType.GenericPmiObject && attributesList.TryGetValue("pmiType", out pmiType)) {
                                    switch (pmiType) {
                                        case ("PmiTableSection"): {
                                                logger.Log(LogLevel.Debug, "Setting GdtType to GdtType.Table");
                                                CadGdtAnnotation.GdtType = GdtType.Table;
                                                break;
                                            }

                                        case ("PmiCenterline3d"): {
                                                logger.Log(LogLevel.Debug, "Setting GdtType to GdtType.CenterLine");
                                                CadGdtAnnotation.GdtType = GdtType.CenterLine;
                                                break;
                                            }

                                        case ("PmiCenterMark"): {
                                                logger.Log(LogLevel.Debug, "Setting GdtType to GdtType.CenterMark");
                                                CadGdtAnnotation.GdtType = GdtType.CenterMark;
                                                break;
                                            }

                                        case ("BalloonNote"): {
                                                logger.Log(LogLevel.Debug, "Setting GdtType tp GdtType.BalloonNote");
                                                CadGdtAnnotation.GdtType = GdtType.BalloonNote;
                                                break;
                                            }

                                        case ("PmiCustomSymbol"): {
                                                logger.Log(LogLevel.Debug, "Setting GdtType to GdtType.CustomSymbol");
                                                CadGdtAnnotation.GdtType = GdtType.CustomSymbol;
                                                break;
                                            }

                                        case ("PmiLineWeld"): {
                                                logger.Log(LogLevel.Debug, "Setting GdtType to GdtType.LineWeld");
                                                CadGdtAnnotation.GdtType = GdtType.LineWeld;
                                                break;
                                            }
                                        default: {
                                                // do nothing. leave the CadGdtAnnotation as a GenericPmiObject
                                                break;
                                            }
                                    } // End of Switch
                                } // End of if pmiType exists
                            } // End of if we can access the attributesList

                        }
                        catch (Exception e) {
                            // Logs both the message and the stack trace, then carries on with the
                            // next annotation.
                            logger.Log(LogLevel.Error, "Exception during GDT name sanitation: " + e.Message + " and call stack: " + e.StackTrace);
                        }
                    } // end of single gdtAnnotation
                } // end of list of gdtAnnotations
                return;
            }
        }

        /// <summary>
        /// Builds, for each part with geometry, a map from face ids to pairs of the face persistent
        /// id and the part id. Parts already in PartToKnownFacePids are returned straight from that
        /// cache. The kernel is created on first use and handed back through ref, so later calls
        /// reuse it.
        /// </summary>
        private Dictionary<ICadPart, Dictionary<uint, IntPair>> GetPartToAllKernelFaces(HashSet<ICadPart> cadParts, Dictionary<ICadPart, IKernelPart> cadPartToKernelPart, ref ICadKernel kernel) {
            using (logger.BeginScope("GetPartToAllKernelFaces")) {
                if (kernel == null) {
                    kernel = Toolkits.Kernel.GetSingletonCadKernelCreateIfNeeded();
                    logger.Log(LogLevel.Debug, "Got Kernel)");
                }
                var partToKernelFaces = new Dictionary<ICadPart, Dictionary<uint, IntPair>>();
                try {
                    foreach (var part in cadParts) {
                        if (part.HasGeometry) {
                            using (logger.BeginScope("Considering part " + part.PublishedName +
                            " with id: " + part.Id.ToString())) {
                                Dictionary<uint, IntPair> knownFacePids;
                                if (PartToKnownFacePids.TryGetValue(part, out knownFacePids)) {
                                    logger.Log(LogLevel.Debug, "has " + knownFacePids.Count.ToString() + " known faces.");
                                    partToKernelFaces.Add(part, knownFacePids);
                                    continue;
                                }

                                IKernelPart kernelPart = null;
                                Dictionary<uint, IntPair> faceIdToKernelFacePid = new Dictionary<uint, IntPair>();
                                // A kernel part found in cadPartToKernelPart is reused. Otherwise
                                // one is built from the part's B-rep buffer as Parasolid XT and
                                // stored for the edge lookups.
                                if (part != null && !cadPartToKernelPart.TryGetValue(part, out kernelPart)) {
                                    byte[] buffer = null;
                                    int bufferSize = 0;
                                    part.GetBrepData(out buffer, out bufferSize);
                                    if (bufferSize > 0) {
                                        kernelPart = kernel.GetFactory().CreateKernelPart(kernel, buffer, buffer.Length, EParasolidFormatType.XT);
                                        cadPartToKernelPart.Add(part, kernelPart);
                                    }
                                }
                                // Parts with no B-rep data are skipped without being cached, so
                                // later calls try them again.
                                if (kernelPart == null) {
                                    continue;
                                }
                                var kernelFaces = kernelPart.GetKernelFaces();
                                logger.Log(LogLevel.Debug, "has " + kernelFaces.Count.ToString() + " newly discovered faces.");
                                foreach (var kernelFace in kernelFaces) {
                                    var tag = kernelPart.GetSelmevexIdAttribute(kernelFace.FaceId);
                                    if (!string.IsNullOrEmpty(tag)) {
                                        // uint.Parse throws on a non-numeric tag, and Add throws
                                        // on a duplicate id. Either exception reaches the outer
                                        // catch, which stops all remaining parts; the map is
                                        // returned holding only the parts finished before that
                                        // point.
                                        uint id = uint.Parse(tag);
                                        faceIdToKernelFacePid.Add(id, new IntPair(kernelFace.FacePersistentId, part.Id));
                                    }
                                    // When a tag id and an XT entity id collide, the tag id wins
                                    // if it came first. If face A's XT id 7 is stored first and
                                    // face B later carries tag 7, the Add above throws.
                                    if (!faceIdToKernelFacePid.ContainsKey((uint)kernelFace.FaceXTEntityId)) {
                                        faceIdToKernelFacePid.Add((uint)kernelFace.FaceXTEntityId, new IntPair(kernelFace.FacePersistentId, part.Id));
                                    }
                                }
                                partToKernelFaces.Add(part, faceIdToKernelFacePid);
                                // The cache and the result share the same dictionary object, so
                                // changing one inner map changes the other.
                                PartToKnownFacePids.Add(part, faceIdToKernelFacePid);
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    logger.Log(LogLevel.Error, "Exception while inside of GetPartToAllKernelFaces: " + ex.Message);
                }
                return partToKernelFaces;
            }
        }

        /// <summary>
        /// For each expected id, collects the pair from every part whose map contains that id. One
        /// id can therefore yield several pairs when parts share ids, and ids found in no part are
        /// left out of the result.
        /// </summary>
        private static Dictionary<uint, List<IntPair>> GetSpecificFaceIdToFacePidsMap(HashSet<uint> expectedFaceIds, Dictionary<ICadPart, Dictionary<uint, IntPair>> cadPartToFaceIdToKernelFacePid) {
            var resultMap = new Dictionary<uint, List<IntPair>>();
            if (expectedFaceIds.Count == 0) {
                return resultMap;
            }

            foreach (var expectedFaceId in expectedFaceIds) {
                foreach (var cadPart in cadPartToFaceIdToKernelFacePid.Keys) {
                    Dictionary<uint, IntPair> faceIdToFacePid;
                    IntPair faceIdPair;
                    if (cadPartToFaceIdToKernelFacePid.TryGetValue(cadPart, out faceIdToFacePid) && faceIdToFacePid.TryGetValue(expectedFaceId, out faceIdPair)) {
                        List<IntPair> facePidList;
                        if (!resultMap.TryGetValue(expectedFaceId, out facePidList)) {
                            facePidList = new List<IntPair>();
                            resultMap.Add(expectedFaceId, facePidList);
                        }
                        facePidList.Add(faceIdPair);
                    }
                }
            }
            return resultMap;
        }

        /// <summary>
        /// Passes the kernel reference through, so a kernel created inside GetPartToAllKernelFaces
        /// is returned to this method's caller.
        /// </summary>
        private Dictionary<uint, List<IntPair>> GetIdToKernelFacePidsMap(HashSet<ICadPart> cadParts, HashSet<uint> expectedFaceIds, ref ICadKernel kernel, Dictionary<ICadPart, IKernelPart> cadPartToKernelPart) {
            var cadPartToFaceIdToKernelFacePid = GetPartToAllKernelFaces(cadParts, cadPartToKernelPart, ref kernel);
            return GetSpecificFaceIdToFacePidsMap(expectedFaceIds, cadPartToFaceIdToKernelFacePid);
        }

        /// <summary>
        /// Builds the edge counterpart of the face map, with the same caching, skip rules and
        /// failure handling. It fills PartToKnownEdgePids and shares cadPartToKernelPart with the
        /// face lookup.
        /// </summary>
        private Dictionary<ICadPart, Dictionary<uint, IntPair>> GetPartToAllKernelEdges(HashSet<ICadPart> cadParts, Dictionary<ICadPart, IKernelPart> cadPartToKernelPart, ref ICadKernel kernel) {
            using (logger.BeginScope("GetPartToKernelEdges")) {
                if (kernel == null) {
                    kernel = Toolkits.Kernel.GetSingletonCadKernelCreateIfNeeded();
                    logger.Log(LogLevel.Debug, "Got Kernel");
                }
                var partToKernelEdges = new Dictionary<ICadPart, Dictionary<uint, IntPair>>(); ;
                try {
                    foreach (var part in cadParts) {
                        if (part.HasGeometry) {
                            using (logger.BeginScope("Considering Part " + part.PublishedName +
                            " has id: " + part.Id.ToString())) {
                                Dictionary<uint, IntPair> knownEdgePids;
                                if (PartToKnownEdgePids.TryGetValue(part, out knownEdgePids)) {
                                    logger.Log(LogLevel.Debug, "has " + knownEdgePids.Count.ToString() + " edges ");
                                    partToKernelEdges.Add(part, knownEdgePids);
                                    continue;
                                }

                                IKernelPart kernelPart = null;
                                Dictionary<uint, IntPair> edgeIdToKernelEdgePid = new Dictionary<uint, IntPair>();
                                if (part != null && !cadPartToKernelPart.TryGetValue(part, out kernelPart)) {
                                    byte[] buffer = null;
                                    int bufferSize = 0;
                                    part.GetBrepData(out buffer, out bufferSize);
                                    if (bufferSize > 0) {
                                        kernelPart = kernel.GetFactory().CreateKernelPart(kernel, buffer, buffer.Length, EParasolidFormatType.XT);
                                        cadPartToKernelPart.Add(part, kernelPart);
                                    }
                                }
                                if (kernelPart == null) {
                                    continue;
                                }
                                var kernelEdges = kernelPart.GetKernelEdges();
                                logger.Log(LogLevel.Debug, "has " + kernelEdges.Count.ToString() + " newly discovered edges.");
                                foreach (var kernelEdge in kernelEdges) {
                                    var tag = kernelPart.GetSelmevexIdAttribute(kernelEdge.EdgeId);
                                    if (!string.IsNullOrEmpty(tag)) {
                                        // As with faces, a non-numeric tag or a duplicate id
                                        // throws and ends processing of all remaining parts,
                                        // leaving only the parts finished before it in the result.
                                        uint id = uint.Parse(tag);
                                        edgeIdToKernelEdgePid.Add(id, new IntPair(kernelEdge.EdgePersistentId, part.Id));
                                    }
                                    // Tag ids take precedence over XT entity ids on collision, as
                                    // long as the tagged edge came first.
                                    if (!edgeIdToKernelEdgePid.ContainsKey((uint)kernelEdge.EdgeXTEntityId)) {
                                        edgeIdToKernelEdgePid.Add((uint)kernelEdge.EdgeXTEntityId, new IntPair(kernelEdge.EdgePersistentId, part.Id));
                                    }
                                }
                                partToKernelEdges.Add(part, edgeIdToKernelEdgePid);
                                // The cached dictionary is the same object that is returned.
                                PartToKnownEdgePids.Add(part, edgeIdToKernelEdgePid);
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    logger.Log(LogLevel.Error, "Exception while inside of GetPartToKernelEdges: " + ex.Message);
                }
                return partToKernelEdges;
            }
        }

        /// <summary>
        /// For each expected edge id, gathers the pair from every part containing it, so shared ids
        /// give several entries and missing ids give none.
        /// </summary>
        private static Dictionary<uint, List<IntPair>> GetSpecificEdgeIdToEdgePidsMap(HashSet<uint> expectedEdgeIds, Dictionary<ICadPart, Dictionary<uint, IntPair>> cadPartToEdgeIdToKernelEdgePid) {
            var resultMap = new Dictionary<uint, List<IntPair>>();
            if (expectedEdgeIds.Count == 0) {
                return resultMap;
            }

            foreach (var expectedEdgeId in expectedEdgeIds) {
                foreach (var cadPart in cadPartToEdgeIdToKernelEdgePid.Keys) {
                    Dictionary<uint, IntPair> edgeIdToEdgePid;
                    IntPair edgeIdPair;
                    if (cadPartToEdgeIdToKernelEdgePid.TryGetValue(cadPart, out edgeIdToEdgePid) && edgeIdToEdgePid.TryGetValue(expectedEdgeId, out edgeIdPair)) {
                        List<IntPair> edgePidList;
                        if (!resultMap.TryGetValue(expectedEdgeId, out edgePidList)) {
                            edgePidList = new List<IntPair>();
                            resultMap.Add(expectedEdgeId, edgePidList);
                        }
                        edgePidList.Add(edgeIdPair);
                    }
                }
            }
            return resultMap;
        }


    }
}
