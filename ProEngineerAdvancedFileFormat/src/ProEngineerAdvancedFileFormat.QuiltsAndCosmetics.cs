/*
 * Reads an exported XML PMI document and turns each /PMI/Component node's quilt meshes, datum
 * coordinate systems, planes, axes, curves, points and cosmetic sections into supplemental
 * geometry on the matching components. ProcessQuilts and ProcessSupplementalGeometry each walk
 * every Component node, look up the components with the same owner name, type and id, and filter
 * them by SupplementalGeometryImportScope: None skips everything, Default keeps only top-level
 * components and Full keeps all. Results are recorded in shared static maps (quilt id and face pid
 * maps, the feature map and the hidden set) that other code reads. Cosmetic sections also absorb
 * previously collected candidate text lines that fall inside their text boxes.
 * GetParamNameAndValue converts typed parameter strings and resolves note ids through a GDT
 * annotation lookup.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Schema;
using Selmevex.Core;
using Selmevex.Core.Component;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.TranslationLogging;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using static Selmevex.Core.Framework.DynamicObjectModel.DynamicAttributeId;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class ProEngineerAdvancedFileFormat : CadFileFormat
    {
        /// <summary>
        /// Reads paramName, paramValue and paramType from the iterator's current node, converts the
        /// value according to its type and returns the name, with the converted value in the out
        /// parameter. An unknown type, or a value that fails to parse, keeps the raw string: for
        /// example PARAM_INTEGER with value "12.5" fails int.TryParse and ends up as the string
        /// "12.5". The same applies to PARAM_NOTE_ID with a non-numeric value.
        /// </summary>
        static string GetParamNameAndValue(XPathNodeIterator parameterIterator, string ownerName, string ownerType, int ownerId, out object parameterValue)
        {
            string paramName = ReadString(parameterIterator, "paramName");

            // NOTE: In general, know the type of the parameter so you know how to convert a string value to the proper type
            string value = ReadString(parameterIterator, "paramValue");
            string type = ReadString(parameterIterator, "paramType");

            // int.TryParse and bool.TryParse use their defaults here, and bool.TryParse accepts
            // "true" or "false" in any letter case; doubles are parsed with the invariant culture,
            // so "1.5" reads the same in every locale.
            if (type == "PARAM_INTEGER" && int.TryParse(value, out int intValue))
            {
                parameterValue = intValue;
            }
            else if (type == "PARAM_DOUBLE" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleValue))
            {
                parameterValue = doubleValue;
            }
            else if (type == "PARAM_BOOLEAN" && bool.TryParse(value, out bool boolValue))
            {
                parameterValue = boolValue;
            }
            else if (type == "PARAM_STRING")
            {
                parameterValue = value;
            }
            else if (type == "PARAM_NOTE_ID" && int.TryParse(value, out int probeId))
            {
                // The note id is resolved only when exactly one ProNote annotation matches owner
                // and id. Zero or several matches give a null value and a warning.
                var annotations = FindGdtAnnotation(ownerName, ownerType, ownerId, probeId, "", ProGdtType.ProNote);
                if (annotations.Count == 1)
                {
                    // The note's "noteText" imported attribute becomes the parameter value. When
                    // that attribute is absent, the value is null and a warning is logged.
                    var noteAttrValue = annotations[0].GetImportedAttributeValue(new DynamicAttributeId(ImportedAttributeIdBase, "noteText", true));
                    if (noteAttrValue != null)
                    {
                        parameterValue = noteAttrValue;
                    }
                    else
                    {
                        parameterValue = null;
                        logger.Log(LogLevel.Warning, $"WARNING: cannot find attribute value for {paramName} on {ownerName} with noteId: {probeId}");
                    }
                }
                else
                {
                    parameterValue = null;
                    logger.Log(LogLevel.Warning, $"WARNING: Parameter {paramName} on {ownerName}: Cannot find PARAM_NOTE_ID {probeId}");
                }

            }
            else
            {
                parameterValue = value;
            }

            return paramName;
        }

        /// <summary>
        /// Builds one Quilt supplemental geometry per non-empty quilt mesh for every matched
        /// component. Each one is registered by component id and quilt id, and by the face pids of
        /// its welded mesh, so later lookups can go from either key to the geometry.
        /// </summary>
        static void ProcessQuilts(XPathDocument xPathDocument, ProEngineerAdvancedFileFormatImportPreferences importOptions)
        {
            // Scope None returns before the document is touched, so neither quilt map gets any
            // entries.
            if (importOptions.SupplementalGeometryImportScope == EScope.None)
                return;

            var navigator = xPathDocument.CreateNavigator();
            var componentIterator = navigator.Select("/PMI/Component");
            while (componentIterator.MoveNext())
            {
                string ownerName = ReadString(componentIterator, "ownerName");
                string ownerType = ReadString(componentIterator, "ownerType");
                int ownerId = ReadInt(componentIterator, "ownerId");

                // One owner name, type and id triple can match several components. Each match that
                // passes the scope filter gets its own geometry built from the same Quilt nodes.
                var componentList = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);

                foreach (var component in componentList)
                {
                    if (importOptions.SupplementalGeometryImportScope == EScope.Full ||
                        (importOptions.SupplementalGeometryImportScope == EScope.Default && IsTopLevel(component)))
                    {
                        // The selection is relative to the current Component node, and it is
                        // repeated for each matched component, so every instance re-reads and
                        // rebuilds the meshes.
                        var quilts = componentIterator.Current.Select("Quilts/Quilt");
                        while (quilts.MoveNext())
                        {
                            // Only meshes with at least one face are kept; empty quilts create no
                            // geometry and no map entries.
                            var partMesh = BuildPartMesh(quilts);
                            if (partMesh.FaceCount > 0)
                            {
                                // The welded mesh, not partMesh, feeds both the visual and the
                                // face-pid map below, so both stay consistent with what is
                                // displayed.
                                var weldedMesh = partMesh.WeldVertices(1e-6);

                                int id = ReadInt(quilts, "id");
                                string name = ReadString(quilts, "name");
                                // An empty name falls back to the id, for example id 42 gives
                                // "Quilt-42".
                                if (name == "") name = "Quilt-" + id.ToString();
                                var suppGeom = CreateSupplementalGeometry(component, SupplementalGeometryType.Quilt, id, name);

                                // Create the visual representation.
                                var prims = weldedMesh.ToPrimitives();
                                suppGeom.VisualRepresentation = prims;

                                // The nested map is keyed by component id and then quilt id. If
                                // the same quilt id occurs twice for one component, the first
                                // geometry is kept in the map; the later one is still created.
                                if (!ComponentId2QuiltId2SuppGeomMap.ContainsKey(component.Id))
                                {
                                    ComponentId2QuiltId2SuppGeomMap.Add(component.Id, new Dictionary<int, ICadSupplementalGeometry>());
                                }
                                if (!ComponentId2QuiltId2SuppGeomMap[component.Id].ContainsKey(id))
                                {
                                    ComponentId2QuiltId2SuppGeomMap[component.Id].Add(id, suppGeom);
                                }

                                // Create FacePid to supp geom map
                                foreach (var face in weldedMesh.TriStripFaceList)
                                {
                                    // The face pid map spans all components, and the first
                                    // geometry registered for a pid wins. A later quilt or
                                    // instance with the same pid does not replace it.
                                    if (!QuiltFacePid2SuppGeomMap.ContainsKey(face.FacePid))
                                    {
                                        QuiltFacePid2SuppGeomMap.Add(face.FacePid, suppGeom);
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans featureinfo.txt in randomFolderPath line by line, remembering the number from the
        /// latest " INTERNAL FEATURE ID" line. The first " BELONGS TO EXPLODE STATE" line seen
        /// while that number equals featureId supplies the name and stops the scan. If no such line
        /// is found, an empty string is returned.
        /// </summary>
        static string GetExplodeStateNameFromFeatureId(int featureId)
        {
            const string findString = " INTERNAL FEATURE ID";
            const string explodeString = " BELONGS TO EXPLODE STATE";
            bool isDone = false;
            int currentFeature = 0;
            string explodeState = "";
            using (StreamReader sr = File.OpenText(Path.Combine(randomFolderPath, "featureinfo.txt")))
            {
                string s;
                while (!isDone && (s = sr.ReadLine()) != null)
                {
                    if (s.StartsWith(findString))
                    {
                        // For example " INTERNAL FEATURE ID 57" leaves " 57", and int.Parse
                        // accepts the leading space and gives 57. A non-numeric remainder makes
                        // int.Parse throw a FormatException.
                        currentFeature = int.Parse(s.Substring(findString.Length));
                    }
                    if (s.StartsWith(explodeString) && currentFeature == featureId)
                    {
                        // Everything after the marker is trimmed, so " BELONGS TO EXPLODE STATE
                        // EXPL1 " yields "EXPL1".
                        explodeState = s.Substring(explodeString.Length).Trim();
                        isDone = true;
                    }
                }
                sr.Close();
            }
            return explodeState;
        }

        /// <summary>
        /// hidden is true only for the exact string "true"; any other value, including "True",
        /// gives false.
        /// </summary>
        static void GetIdAndHidden(XPathNodeIterator iter, out int id, out bool hidden)
        {
            id = ReadInt(iter, "id");
            hidden = ReadString(iter, "isModelitemHidden") == "true";
        }

        /// <summary>
        /// For every matched component in scope, reads each kind of SupplementalGeometry child in a
        /// fixed order and hands every node to its builder together with the node's id and hidden
        /// flag. Quilt features that are cosmetic threads are passed on for mapping at the end.
        /// </summary>
        static void ProcessSupplementalGeometry(XPathDocument xPathDocument, ProEngineerAdvancedFileFormatImportPreferences importOptions)
        {
            if (importOptions.SupplementalGeometryImportScope == EScope.None)
                return;

            var navigator = xPathDocument.CreateNavigator();
            var componentIterator = navigator.Select("/PMI/Component");

            while (componentIterator.MoveNext())
            {
                string ownerName = ReadString(componentIterator, "ownerName");
                string ownerType = ReadString(componentIterator, "ownerType");
                int ownerId = ReadInt(componentIterator, "ownerId");

                var componentList = FindAllComponentsByOwnerNameAndTypeAndId(ownerName, ownerType, ownerId);

                foreach (var component in componentList)
                {
                    if (importOptions.SupplementalGeometryImportScope == EScope.Full ||
                        (importOptions.SupplementalGeometryImportScope == EScope.Default && IsTopLevel(component)))
                    {
                        var csyses = componentIterator.Current.Select("SupplementalGeometry/DatumCsys");
                        while (csyses.MoveNext())
                        {
                            string name = ReadString(csyses, "name");
                            int id;
                            bool hidden;
                            // The outer node's id is passed on as the feature id;
                            // MakeDatumCsysFromCsys reads the supplemental geometry id separately
                            // from the nested Csys element.
                            GetIdAndHidden(csyses, out id, out hidden);
                            // Coordinate systems and DatumPlane nodes named "no_name" are skipped.
                            // PlaneFeature, axis, curve and point nodes are built without this
                            // name check.
                            if (name != "no_name")
                            {
                                MakeDatumCsysFromCsys(component, csyses, id, hidden);
                            }
                        }

                        var surfaces = componentIterator.Current.Select("SupplementalGeometry/DatumPlane");
                        while (surfaces.MoveNext())
                        {
                            int featureId;
                            bool hidden;
                            GetIdAndHidden(surfaces, out featureId, out hidden);
                            string name = ReadString(surfaces, "name");
                            if (name != "no_name")
                            {
                                MakeDatumPlaneFromSurface(component, surfaces, featureId, hidden);
                            }
                        }
                        var planeFeatures = componentIterator.Current.Select("SupplementalGeometry/PlaneFeature");
                        while (planeFeatures.MoveNext())
                        {
                            int featureId;
                            bool hidden;
                            GetIdAndHidden(planeFeatures, out featureId, out hidden);
                            MakeDatumPlaneFromSurface(component, planeFeatures, featureId, hidden);
                        }

                        var axisses = componentIterator.Current.Select("SupplementalGeometry/DatumAxis");
                        while (axisses.MoveNext())
                        {
                            int featureId;
                            bool hidden;
                            GetIdAndHidden(axisses, out featureId, out hidden);
                            MakeDatumAxisFromAxis(component, axisses, featureId, hidden);
                        }
                        var axisFeatures = componentIterator.Current.Select("SupplementalGeometry/AxisFeature");
                        while (axisFeatures.MoveNext())
                        {
                            int featureId;
                            bool hidden;
                            GetIdAndHidden(axisFeatures, out featureId, out hidden);
                            MakeDatumAxisFromAxis(component, axisFeatures, featureId, hidden);
                        }

                        var curvesses = componentIterator.Current.Select("SupplementalGeometry/DatumCurve");
                        while (curvesses.MoveNext())
                        {
                            int featureId;
                            bool hidden;
                            GetIdAndHidden(curvesses, out featureId, out hidden);
                            string curveType = ReadString(curvesses, "curveType");
                            // Datum curves use a continuous font, the value 0.25f, the node's own
                            // curveType and false as the last argument.
                            MakeDatumCurveFromCurves(component, curvesses, "Curve-", featureId, hidden, LineFont.Continuous, 0.25f, curveType, false);
                        }
                        var explodeLines = componentIterator.Current.Select("SupplementalGeometry/ExplodeLine");
                        while (explodeLines.MoveNext())
                        {
                            int featureId;
                            bool hidden;
                            GetIdAndHidden(explodeLines, out featureId, out hidden);
                            // Explode lines use a dashed font, 0.2f, the fixed type "EXPLODE", and
                            // true in both flag positions.
                            MakeDatumCurveFromCurves(component, explodeLines, "ExplodeLine-", featureId, true, LineFont.Dashed, 0.2f, "EXPLODE", true);
                        }

                        var points = componentIterator.Current.Select("SupplementalGeometry/DatumPoint");
                        while (points.MoveNext())
                        {
                            int featureId;
                            bool hidden;
                            GetIdAndHidden(points, out featureId, out hidden);
                            MakeDatumPointFromPoint(component, points, featureId, hidden);
                        }

                        var cosmeticses = componentIterator.Current.Select("SupplementalGeometry/Cosmetic");
                        while (cosmeticses.MoveNext())
                        {
                            int featureId;
                            bool hidden;
                            GetIdAndHidden(cosmeticses, out featureId, out hidden);
                            MakeCosmeticFromSection(component, cosmeticses, featureId, hidden);
                        }

                        // Map threaded cosmetics to quilts by featureId
                        var quiltSuppGeom = componentIterator.Current.Select("SupplementalGeometry/QuiltFeature");
                        while (quiltSuppGeom.MoveNext())
                        {
                            string featType = ReadString(quiltSuppGeom, "featureType");
                            string featSubType = ReadString(quiltSuppGeom, "featureSubType");
                            // Only quilt features with featureType COSMETIC and featureSubType
                            // Thread are mapped; all other quilt features are ignored here.
                            if (featType == "COSMETIC" && featSubType == "Thread")
                            {
                                GetIdAndHidden(quiltSuppGeom, out int featureId, out var isModelItemHidden);
                                MapCosmeticThreadQuiltFeatures(quiltSuppGeom, featureId, isModelItemHidden);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns every Geomitems/Geomitem/Edge under the cosmetic node into its own line strip in
        /// the projected-edge color. The strips are added to the primitives passed in by the
        /// caller.
        /// </summary>
        static void MakeCosmeticFromEdgePoints(XPathNodeIterator cosmeticIterator, ref IPrimitives primitives)
        {
            var geomItemsIterator = cosmeticIterator.Current.Select("Geomitems/Geomitem/Edge");

            // The freshly built Matrix4x4 is non-null, so ReadPoints runs every edge point through
            // its TransformPosition.
            var matrix = new Matrix4x4();

            while (geomItemsIterator.MoveNext())
            {
                var cosmeticLineColor = GetCosmeticProjectedEdgeColor();
                List<Coords3f> coordList = ReadPoints(geomItemsIterator, matrix);

                // Each edge's points become new vertices, and their returned indices are collected
                // in point order into the strip's index list.
                var primitiveGroup = primitives.NewOrReusePrimitiveGroup(PrimitiveType.LineStrip, cosmeticLineColor);
                List<int> indexList = new List<int>();

                primitives.AddVertexIndexList(primitiveGroup, indexList);
                foreach (var coord in coordList)
                {
                    indexList.Add(primitives.AddVertex(coord));
                }
            }
        }

        /// <summary>
        /// Builds one cosmetic supplemental geometry for a section node. Edges come first; then,
        /// for each Section, its text boxes (which also absorb candidate text lines) and then its
        /// curves. Curves that are centerlines, or 2D lines inside any text box seen so far, are
        /// skipped. Geometry is created only if at least one vertex was produced.
        /// </summary>
        static void MakeCosmeticFromSection(ICadDagComponent component, XPathNodeIterator cosmeticIterator, int featureId, bool isModelItemHidden)
        {
            IPrimitives cosmeticPrimitives = new Primitives();

            // The text boxes accumulate across all sections of this cosmetic. Within a section,
            // text is read before curves, so each curve is tested against the boxes of its own
            // section and of earlier sections.
            List<BBox> textBBoxes = new List<BBox>();

            //Process edges first
            MakeCosmeticFromEdgePoints(cosmeticIterator, ref cosmeticPrimitives);

            var sectionIterator = cosmeticIterator.Current.Select("Section");
            while (sectionIterator.MoveNext())
            {
                // Get the cosmetic section matrix.
                var matrix = GetMatrixFromProETransform(
                    ReadString(sectionIterator, "matrix"));

                // Process the text boxes.
                var textIt = sectionIterator.Current.Select("Text");
                while (textIt.MoveNext())
                {
                    var corner1 = new Vector3d(ReadString(textIt, "corner1"));
                    var corner2 = new Vector3d(ReadString(textIt, "corner2"));

                    // Both corners are transformed by the section matrix before being added, so
                    // the box is axis-aligned in model space rather than in the section plane.
                    BBox textBBox = new BBox();
                    textBBox.Add(matrix.TransformPosition(corner1));
                    textBBox.Add(matrix.TransformPosition(corner2));
                    // Candidate text lines inside this box are moved into cosmeticPrimitives
                    // straight away, before the section's curves are read.
                    AppendCandidateTextLinesThatLieInsideBox(
                        component, cosmeticPrimitives, textBBox);

                    textBBoxes.Add(textBBox);
                }

                // Process the projected section lines.
                var curveIt = sectionIterator.Current.Select("Curve");
                while (curveIt.MoveNext())
                {
                    var cosmeticLineColor = GetDatumCurveColor();
                    var coordList = ReadPoints(curveIt, matrix);

                    string curveType = ReadString(curveIt, "entityType");
                    var skipGeometry = false;

                    // Example: a text box from (0,0,0) to (10,2,0) and a 2D_LINE from (1,1,0) to
                    // (9,1,0). The line's own box lies inside the text box, so the line is dropped
                    // as part of the text. A centerline is dropped whether or not it lies in a
                    // box.
                    foreach (var bbox in textBBoxes)
                    {
                        if (curveType == "2D_LINE" && BboxEnclosesCoords(bbox, coordList))
                        {
                            // Skip lines consumed by text strings.
                            skipGeometry = true;
                        }
                    }

                    if (curveType == "2D_CENTER_LINE")
                    {
                        // Skip all cetnerlines
                        skipGeometry = true;
                    }

                    if (!skipGeometry)
                    {
                        var primitiveGroup = cosmeticPrimitives.NewOrReusePrimitiveGroup(PrimitiveType.LineStrip, cosmeticLineColor);
                        List<int> indexList = new List<int>();

                        cosmeticPrimitives.AddVertexIndexList(primitiveGroup, indexList);
                        foreach (var coord in coordList)
                        {
                            indexList.Add(cosmeticPrimitives.AddVertex(coord));
                        }
                    }
                }
            }

            // With no vertices from edges, text or curves, no supplemental geometry is created and
            // nothing is mapped.
            if (cosmeticPrimitives.VertexCount > 0)
            {
                // Create cosmetic datum
                string name = ReadString(cosmeticIterator, "name");
                int id = ReadInt(cosmeticIterator, "id");
                // An empty name falls back to the id, for example id 7 gives "Cosmetic-7".
                if (name == "") name = "Cosmetic-" + id.ToString();

                var suppGeom = CreateSupplementalGeometry(component, SupplementalGeometryType.Cosmetic, id, name);

                suppGeom.CreateReferenceGeometry();

                // Create the visual representation.
                suppGeom.VisualRepresentation = (Primitives)cosmeticPrimitives;

                AddSuppGeomToFeatureMap(featureId, suppGeom);

                // Only hidden geometry is recorded; a visible cosmetic gets no entry in
                // SupplementalGeometryIsHidden.
                if (isModelItemHidden)
                {
                    SupplementalGeometryIsHidden.Add(suppGeom, isModelItemHidden);
                }
            }
        }

        /// <summary>
        /// Builds a box around all the given points and tests whether the given box encloses it, so
        /// a line counts as inside only if both its ends do.
        /// </summary>
        static bool BboxEnclosesCoords(BBox box, IEnumerable<Coords3f> coords)
        {
            var coordBox = new BBox();
            foreach (var coord in coords)
            {
                coordBox.Add(new Vector3d(coord.x, coord.y, coord.z));
            }
            return box.Encloses(coordBox);
        }

        /// <summary>
        /// Reads point attributes from the Points child of the current node, starting at v0 and
        /// continuing through every later attribute in document order. Each value is parsed as a
        /// Vector3d and transformed by the matrix when one is given. Without a Points child, or
        /// without a v0 attribute, the result is an empty list.
        /// </summary>
        static List<Coords3f> ReadPoints(XPathNodeIterator curveIterator, Matrix4x4 matrix)
        {
            var coords = new List<Coords3f>();
            if (curveIterator.Current.MoveToChild("Points", ""))
            {
                // The clone walks the attributes, so the iterator's own navigator stays on the
                // Points element.
                var pointIterator = curveIterator.Current.Clone();

                if (pointIterator.MoveToAttribute("v0", ""))
                {
                    do
                    {
                        var point = new Vector3d(pointIterator.Value);
                        if (matrix != null)
                            point = matrix.TransformPosition(point);

                        var p = new Coords3f(point);
                        coords.Add(p);

                    } while (pointIterator.MoveToNextAttribute());
                }
                // Moving back to the parent leaves the iterator on the original node, so later
                // ReadString calls on it read that node's values again.
                curveIterator.Current.MoveToParent();
            }
            return coords;
        }

        /// <summary>
        /// Chains the candidate cosmetic text lines into groups that share endpoints. Each group
        /// that contains a qualifying line inside textBBox has all of its lines' vertices moved
        /// into primitives as text-colored line strips. The lines that are moved lose their own
        /// VisualRepresentation.
        /// </summary>
        protected static void AppendCandidateTextLinesThatLieInsideBox(
                ICadDagComponent component, IPrimitives primitives, BBox textBBox)
        {
            // The query is deferred and runs once, in the foreach below, so the deep copies made
            // here are the same objects whose endpoints and line lists are changed while grouping.
            var visualLines = CandidateCosmeticTextLines.Where(
                    line => line.VisualRepresentation != null
                ).Select(line => new CandidateLineGroup
            {
                lines = new List<ICadSupplementalGeometry>(new[]
                    {
                        line.DeepCopy(line.OwnerComponent, true)
                    }),
                end1 = line.VisualRepresentation.Vertices.First(),
                end2 = line.VisualRepresentation.Vertices.Last()
            });

            // Maps each open endpoint of a group to that group. When a new line touches a stored
            // endpoint, the two groups merge and the shared point is removed, so only a group's
            // outer ends stay as keys.
            var lineGroupsByEndpoint = new Dictionary<ImmutablePrimitiveCoord, CandidateLineGroup>();
            var lineGroups = new List<CandidateLineGroup>();
            foreach (var visualLine in visualLines)
            {
                // Example: A runs from P to Q, giving {P:A, Q:A}. Then B runs from Q to R: Q maps
                // to A, so Q is removed. A's end1 is P, not Q, so B.end1 becomes P and B gains A's
                // lines. The result is {P:B, R:B}, with B spanning P to R.
                CandidateLineGroup endPoint1Line;
                if (lineGroupsByEndpoint.TryGetValue(visualLine.end1, out endPoint1Line) &&
                        ! ReferenceEquals(endPoint1Line, visualLine))
                {
                    //The starting point of the candidate line is at the end of another
                    // candidate line. Make one lineGroups item at this visualLine.
                    lineGroupsByEndpoint.Remove(visualLine.end1);
                    // The new end becomes the far end of the joined group: if the shared point was
                    // that group's end1, its end2 is taken, otherwise its end1.
                    if (visualLine.end1.Equals(endPoint1Line.end1))
                        visualLine.end1 = endPoint1Line.end2;
                    else
                        visualLine.end1 = endPoint1Line.end1;
                    visualLine.lines.AddRange(endPoint1Line.lines);
                    lineGroupsByEndpoint[visualLine.end1] = visualLine;
                }
                else if (lineGroupsByEndpoint.ContainsKey(visualLine.end1))
                {
                    // The candidate line is a parallel to another line sharing
                    // the same starting point. Keep track of which line was
                    // added last.
                    lineGroupsByEndpoint[visualLine.end1] = visualLine;
                }
                else
                {
                    // The candidate line has a starting point that is not the
                    // ending point of another line, nor does it have a common
                    // starting point with another line.
                    lineGroupsByEndpoint.Add(visualLine.end1, visualLine);
                }

                // Same merge for the far end. When end2 already maps to this same group, for
                // example a single line whose two ends coincide, the entry is only reassigned.
                CandidateLineGroup endPoint2Line;
                if (lineGroupsByEndpoint.TryGetValue(visualLine.end2, out endPoint2Line) &&
                        ! ReferenceEquals(endPoint2Line, visualLine))
                {
                    //The ending point of the candidate line is at the end of another
                    // candidate line. Make one lineGroups item at this visualLine.
                    lineGroupsByEndpoint.Remove(visualLine.end2);
                    if (visualLine.end2.Equals(endPoint2Line.end2))
                        visualLine.end2 = endPoint2Line.end1;
                    else
                        visualLine.end2 = endPoint2Line.end2;
                    visualLine.lines.AddRange(endPoint2Line.lines);
                    lineGroupsByEndpoint[visualLine.end2] = visualLine;
                }
                else if (lineGroupsByEndpoint.ContainsKey(visualLine.end2))
                {
                    // The candidate line is a parallel to another line sharing
                    // the same ending point. Keep track of which line was
                    // added last.
                    lineGroupsByEndpoint[visualLine.end2] = visualLine;
                }
                else
                {
                    // The candidate line has an ending point that is not the
                    // starting point of another line, nor does it have a common
                    // ending point with another line.
                    lineGroupsByEndpoint.Add(visualLine.end2, visualLine);
                }

                // A closed group goes straight into lineGroups and is marked consumed, so the pass
                // over the dictionary below does not add it again.
                if (visualLine.end1.Equals(visualLine.end2))
                {
                    // This line is closed.
                    visualLine.consumed = true;
                    lineGroups.Add(visualLine);
                }
            }
            foreach (var pair in lineGroupsByEndpoint)
            {
                
                // A group is usually stored under both of its endpoints; the consumed flag makes
                // sure it is added to lineGroups only once.
                if (!pair.Value.consumed)
                {
                    lineGroups.Add(pair.Value);
                    pair.Value.consumed = true;
                }
            }

            var textLineColor = GetCosmeticTextColor();
            foreach (var visualLine in lineGroups)
            {
                var lineFoundWithinBBox = false;
                foreach (var line in visualLine.lines)
                {
                    // A line qualifies only if it has a visual, is a Cosmetic, belongs to a
                    // component whose name matches this one, and its box fits inside textBBox with
                    // 0.0001 passed as the tolerance.
                    if (line.VisualRepresentation != null
                            && line.SupplementalGeometryType == SupplementalGeometryType.Cosmetic
                            && ComponentNameMatchesMangledStepName(
                                component, line.OwnerComponent.Name)
                            && textBBox.Encloses(line.VisualRepresentation.GetBBox(), 0.0001))
                    {
                        lineFoundWithinBBox = true;
                        break;
                    }
                }
                // If one line in a group qualifies, every line in that group is moved, even lines
                // that lie partly outside the box.
                if (lineFoundWithinBBox)
                {
                    foreach (var line in visualLine.lines)
                    {
                        if (line.VisualRepresentation != null)
                        {
                            var prims = line.VisualRepresentation;
                            var primVertIndexList = new List<int>();
                            
                            // The visual is cleared after being captured, so the same line is not
                            // moved again for a later text box.
                            line.VisualRepresentation = null;

                            // Add the vertices to the text BBox primitives.
                            foreach (var vert in prims.Vertices)
                            {
                                primVertIndexList.Add(
                                        primitives.AddVertex(
                                            vert.X, vert.Y, vert.Z));
                            }

                            // Create a primitive group to hold the vertex list.
                            var primGroup = primitives.NewOrReusePrimitiveGroup(PrimitiveType.LineStrip, textLineColor);
                            primitives.AddVertexIndexList(primGroup, primVertIndexList);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fixed RGB color for datum axes.
        /// </summary>
        static Color4f GetDefaultDatumAxisColor()
        {
            return new Color4f(0.6f, 0.4f, 0.2f);
        }

        static Color4f GetDatumCurveColor()
        {
            // The datum curve, cosmetic text and projected edge colors share the same RGB value,
            // so section curves, text strokes and edges all render alike.
            return new Color4f(0.0, 0.6, 0.8);
        }

        static Color4f GetCosmeticTextColor()
        {
            return new Color4f(0.0, 0.6, 0.8);
        }

        static Color4f GetCosmeticProjectedEdgeColor()
        {
            return new Color4f(0.0, 0.6, 0.8);
        }

        /// <summary>
        /// Steps into the Csys child and reads name, id, origin and the x and y axes from it. It
        /// builds a matrix from the axes and the origin and creates the datum coordinate system
        /// from that matrix. The result is mapped under featureId and recorded as hidden when
        /// flagged. Without a Csys child nothing is created.
        /// </summary>
        static void MakeDatumCsysFromCsys(ICadDagComponent component, XPathNodeIterator csysIterator, int featureId, bool isModelItemHidden)
        {
            if (csysIterator.Current.MoveToChild("Csys", ""))
            {
                string name = ReadString(csysIterator, "name");
                int id = ReadInt(csysIterator, "id");
                var origin = new Vector3d(ReadString(csysIterator, "origin"));
                var x = new Vector3d(ReadString(csysIterator, "x"));
                var y = new Vector3d(ReadString(csysIterator, "y"));
                var suppGeom = CreateSupplementalGeometry(component, SupplementalGeometryType.DatumCsys, id, name);
                var matrix = new Matrix4x4();
                matrix.SetRotations(x, y);
                matrix.SetTranslate(origin);
                suppGeom.CreateDatumCoordinateSystem(matrix, true);
                AddSuppGeomToFeatureMap(featureId, suppGeom);
                if (isModelItemHidden)
                {
                    SupplementalGeometryIsHidden.Add(suppGeom, isModelItemHidden);
                }
                // Moving back to the parent restores the iterator's position for the caller's next
                // MoveNext.
                csysIterator.Current.MoveToParent();
            }
        }
    }
}
