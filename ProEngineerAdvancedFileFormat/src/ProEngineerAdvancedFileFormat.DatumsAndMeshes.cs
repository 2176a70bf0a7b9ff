/*
 * Turns the datum and graphics sections of a PMI XML export into supplemental geometry and display
 * primitives, and swaps part meshes for the tessellation given under /PMI/Component. Datum curves,
 * points, axes and planes each create supplemental geometry on a component through
 * CreateSupplementalGeometry and register it per feature id in ValbezaFeatureId2SuppGeomMap.
 * Curves and axes are also indexed by component id and item id in
 * ComponentId2CurveId2SuppGeomCurveMap. Plane outlines are sized from a per-component bounding box
 * cached on first use. Part meshes are built from SurfaceMesh tri-strip elements, then welded,
 * renumbered across simplified representations, or merged with wire harness cables before they
 * replace the part mesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.XPath;
using Selmevex.Core.Component.Render.TextRendererManaged;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public partial class ProEngineerAdvancedFileFormat : CadFileFormat
    {
        /// <summary>
        /// Create curve geometry from curve xml.
        /// </summary>
        private static void MakeDatumCurveFromCurves(ICadDagComponent component,
            XPathNodeIterator dtmCurveIterator,
            string namePrefixString, int featureId, bool isModelItemHidden, LineFont defaultLineFont, float lineWidth,
            string curveType, bool explodeLine = false)
        {
            // Get sketch
            ICadSupplementalGeometry cadSketch = null; // first curve's sketch is used for all curve data
            // Every Curve and Axis child of this group feeds one shared primitive set, which
            // becomes a single supplemental geometry below, and idList records each child id so
            // all of them can later resolve to that one object.
            var primitives = new Primitives();
            var idList = new List<int>();
            // The colour carries forward: once a curve or axis sets a colour attribute, later
            // children without one keep using it rather than going back to the default datum curve
            // colour.
            var color = GetDatumCurveColor();

            // Loop over all the Curves in this group
            XPathNodeIterator curveIterator = dtmCurveIterator.Current.Select("Curve");
            while (curveIterator.MoveNext())
            {
                // Get parameters for this curve
                var curveColor = GetXmlColorAttribute(curveIterator, "color");
                if (curveColor != null)
                    color = curveColor;
                var curveLineStyle = ReadString(curveIterator, "lineStyle");
                // A non-empty lineStyle overrides the caller's default font, and an unrecognised
                // style maps to LineFont.None rather than back to the default.
                var curveLineFont = defaultLineFont;
                if (!string.IsNullOrEmpty(curveLineStyle))
                    curveLineFont = LineStyleToLineFont(curveLineStyle);

                // Curves with the same type, colour, font and width can share one Lines group, but
                // each curve adds its own vertex index list, so its segments stay separate inside
                // that group.
                var curveGroup = primitives.NewOrReusePrimitiveGroup(PrimitiveType.Lines, color,
                    curveLineFont, lineWidth);

                // New curve group
                var vertexIndexList = new List<int>();
                primitives.AddVertexIndexList(curveGroup, vertexIndexList);

                var curveId = ReadInt(curveIterator, "id");
                idList.Add(curveId);

                // MoveToChild moves the iterator's own Current navigator onto Points; the matching
                // MoveToParent below puts it back on the Curve element before the iterator
                // advances.
                if (curveIterator.Current.MoveToChild("Points", ""))
                {
                    // The clone walks the attributes so Current is not moved off the Points
                    // element. Every attribute from v0 onward, in document order, is parsed as one
                    // point.
                    var pvalIterator = curveIterator.Current.Clone();
                    if (pvalIterator.MoveToAttribute("v0", ""))
                    {
                        do
                        {
                            string pval = pvalIterator.Value;
                            var coords3F = new Coords3f(new Vector3d(pval));
                            vertexIndexList.Add(primitives.AddVertex(coords3F));
                        } while (pvalIterator.MoveToNextAttribute());
                    }

                    curveIterator.Current.MoveToParent();
                }
            }

            // Loop over the Axes in the case that a curve contains them
            XPathNodeIterator axisIterator = dtmCurveIterator.Current.Select("Axis");
            // Axes nested in a curve feature are drawn as two-point line segments in the same
            // primitive set. Their font defaults to Center instead of the caller's default font.
            while (axisIterator.MoveNext())
            {
                var axisId = ReadInt(axisIterator, "id");

                var axisColor = GetXmlColorAttribute(axisIterator, "color");
                if (axisColor != null)
                    color = axisColor;

                var axisLineStyle = ReadString(axisIterator, "lineStyle");
                var axisLineFont = LineFont.Center;
                if (!string.IsNullOrEmpty(axisLineStyle))
                    axisLineFont = LineStyleToLineFont(axisLineStyle);
                var curveGroup = primitives.NewOrReusePrimitiveGroup(PrimitiveType.Lines, color,
                    axisLineFont, lineWidth);

                // New curve group
                var vertexIndexList = new List<int>();
                primitives.AddVertexIndexList(curveGroup, vertexIndexList);
                idList.Add(axisId);
                var axisColorAttr = GetXmlColorAttribute(axisIterator, "color");

                if (axisColorAttr == null)
                    GetDefaultDatumAxisColor();

                var point1 = ReadString(axisIterator, "point1");
                vertexIndexList.Add(primitives.AddVertex(new Coords3f(new Vector3d(point1))));

                var point2 = ReadString(axisIterator, "point2");
                vertexIndexList.Add(primitives.AddVertex(new Coords3f(new Vector3d(point2))));
            }

            // Make supplemental geometry object with plane geometry
            if (primitives.VertexCount != 0)
            {
                var curveName = ReadString(dtmCurveIterator, "name");
                var curveId = ReadInt(dtmCurveIterator, "id");
                // When the group has no name, the prefix and feature id are joined, e.g. prefix
                // "Curve" with id 12 gives "Curve12".
                if (curveName == "") curveName = namePrefixString + curveId;
                cadSketch = CreateSupplementalGeometry(component, SupplementalGeometryType.BasicGeometry, curveId,
                    curveName);
                cadSketch.CreateReferenceGeometry();
                cadSketch.VisualRepresentation = primitives;
                // Only the first geometry registered for a given component and item id is kept;
                // later duplicates are ignored.
                foreach (var id in idList)
                {
                    //Keep the SuppGeom with Curve IDs in a hash map
                    if (!ComponentId2CurveId2SuppGeomCurveMap.ContainsKey(component.Id))
                        ComponentId2CurveId2SuppGeomCurveMap.Add(component.Id,
                            new Dictionary<int, ICadSupplementalGeometry>());
                    if (!ComponentId2CurveId2SuppGeomCurveMap[component.Id].ContainsKey(id))
                        ComponentId2CurveId2SuppGeomCurveMap[component.Id].Add(id, cadSketch);
                }

                AddSuppGeomToFeatureMap(featureId, cadSketch);
                if (isModelItemHidden)
                    SupplementalGeometryIsHidden.Add(cadSketch, true);

                // Shrinkwrap-embedded curves are recorded by feature id, and explode lines are
                // only collected for top-level components.
                if (curveType == "EmbeddedShrinkwrap") CurvesEmbeddedInEnvelope.Add(featureId);
                if (explodeLine && IsTopLevel(component))
                    ExplodeLines.Add(new ExplodeLineInfo(cadSketch, GetExplodeStateNameFromFeatureId(featureId)));
            }
        }

        /// <summary>
        /// Builds display primitives from the Graphics child of the given node in three passes:
        /// outlines as line strips plus a fill, standalone two-point lines, and single triangles as
        /// polygons.
        /// </summary>
        private static IPrimitives MakePrimitivesFromGraphics(XPathNodeIterator graphicsIterator)
        {
            var primitives = new Primitives();

            XPathNodeIterator outlineIterator = graphicsIterator.Current.Select("Graphics/Outline");
            while (outlineIterator.MoveNext())
            {
                // Gathers every Points strip of one Outline as double triples, so the whole
                // outline can be passed to the fill step after its strips are drawn.
                var vertexMapList = new List<List<double[]>>();
                var color = GetXmlColorAttribute(outlineIterator, "color");

                // New curve group
                XPathNodeIterator pointsIterator = outlineIterator.Current.Select("Points");
                while (pointsIterator.MoveNext())
                {
                    var lineVertexList = new List<double[]>();
                    vertexMapList.Add(lineVertexList);

                    // Each Points element becomes its own LineStrip group of width 0.25 rather
                    // than a reused group, so consecutive outline strips are never joined into one
                    // strip.
                    PrimitiveGroup lineGroup =
                        new PrimitiveGroup(PrimitiveType.LineStrip, color, GroupType.Default, 0, 0.25f);
                    primitives.AddPrimitiveGroup(lineGroup);
                    var vertexIndexList = new List<int>();
                    primitives.AddVertexIndexList(lineGroup, vertexIndexList);

                    var pvalIterator = pointsIterator.Current.Clone();
                    if (pvalIterator.MoveToAttribute("v0", ""))
                    {
                        var pointCoordinates = new Vector3d();
                        do
                        {
                            string pval = pvalIterator.Value;
                            pointCoordinates.FromString(pval);
                            lineVertexList.Add(new[] { pointCoordinates.X, pointCoordinates.Y, pointCoordinates.Z });
                        } while (pvalIterator.MoveToNextAttribute());
                    }

                    // Vertices are appended only after the whole strip has been parsed, and each
                    // AddVertex index is stored, so the strip indexes exactly its own points.
                    foreach (var point3d in lineVertexList)
                        vertexIndexList.Add(primitives.AddVertex((float)point3d[0], (float)point3d[1],
                            (float)point3d[2]));
                }

                // The fill polygons for this outline are appended after its strips and use the
                // outline's colour, which may be null when the attribute is absent.
                AddFillForOutlines(primitives, vertexMapList, color);
            }

            XPathNodeIterator lineIterator = graphicsIterator.Current.Select("Graphics/Line");
            while (lineIterator.MoveNext())
            {
                var lineColor = GetXmlColorAttribute(lineIterator, "color");
                // Lines of the same colour share one continuous Lines group, and each line adds
                // its own two-index list with the p1 and p2 vertices.
                var lineGroup = primitives.NewOrReusePrimitiveGroup(PrimitiveType.Lines, lineColor,
                    LineFont.Continuous, 0.25f);
                var vertexIndexList = new List<int>();
                primitives.AddVertexIndexList(lineGroup, vertexIndexList);

                var coords3F = new Coords3f(new Vector3d(ReadString(lineIterator, "p1")));
                vertexIndexList.Add(primitives.AddVertex(coords3F));

                var coords3F2 = new Coords3f(new Vector3d(ReadString(lineIterator, "p2")));
                vertexIndexList.Add(primitives.AddVertex(coords3F2));
            }

            // The triangle indices are counted by hand from the current vertex count, which relies
            // on each AddVertex appending at index VertexCount. The outline and line passes must
            // therefore be complete before this value is read.
            var vertexPosition = primitives.VertexCount;
            XPathNodeIterator triangleIterator = graphicsIterator.Current.Select("Graphics/Triangle");
            while (triangleIterator.MoveNext())
            {
                var triangleColor = GetXmlColorAttribute(triangleIterator, "color");
                var polyGroup = new PrimitiveGroup(PrimitiveType.Polygon, triangleColor);
                primitives.AddPrimitiveGroup(polyGroup);

                var vertexIndexList = new List<int>();
                primitives.AddVertexIndexList(polyGroup, vertexIndexList);

                // The cheap version -- it's an outline by itself
                vertexIndexList.Add(vertexPosition++);
                var coords = new Coords3f(new Vector3d(ReadString(triangleIterator, "p1")));
                primitives.AddVertex(coords);

                vertexIndexList.Add(vertexPosition++);
                var coords2 = new Coords3f(new Vector3d(ReadString(triangleIterator, "p2")));
                primitives.AddVertex(coords2);

                vertexIndexList.Add(vertexPosition++);
                var coords3 = new Coords3f(new Vector3d(ReadString(triangleIterator, "p3")));
                primitives.AddVertex(coords3);
            }

            return primitives;
        }

        /// <summary>
        /// Asks the text renderer to triangulate the outline strips and appends the resulting
        /// points as one polygon index list. Nothing is added when FillMesh returns null.
        /// </summary>
        private static void AddFillForOutlines(IPrimitives primitives, List<List<double[]>> lineStripList,
            Color4f color)
        {
            var fillMesh = TextRenderer.FillMesh(lineStripList);
            // Indices start at the current vertex count and rise with each point appended, so each
            // vertex of the returned fill becomes a new vertex and no existing vertex is shared.
            var vertexPosition = primitives.VertexCount;
            if (fillMesh != null)
            {
                var polyGroup = primitives.NewOrReusePrimitiveGroup(PrimitiveType.Polygon, color);
                var vertexIndexList = new List<int>();
                primitives.AddVertexIndexList(polyGroup, vertexIndexList);

                foreach (var point3d in fillMesh)
                {
                    vertexIndexList.Add(vertexPosition++);
                    primitives.AddVertex((float)point3d[0], (float)point3d[1], (float)point3d[2]);
                }
            }
        }

        /// <summary>
        /// Maps the five known Creo line-style names to render fonts by exact, case-sensitive
        /// match. Any other string yields LineFont.None.
        /// </summary>
        private static LineFont LineStyleToLineFont(string lineStyle)
        {
            if (lineStyle == "PRO_LINESTYLE_SOLID")
                return LineFont.Continuous;
            if (lineStyle == "PRO_LINESTYLE_PHANTOM")
                return LineFont.Phantom;
            if (lineStyle == "PRO_LINESTYLE_CENTERLINE")
                return LineFont.Center;
            if (lineStyle == "PRO_LINESTYLE_DASH")
                return LineFont.Dashed;
            if (lineStyle == "PRO_LINESTYLE_DOT")
                return LineFont.Dotted;

            return LineFont.None;
        }

        /// <summary>
        /// Creates one ImportedPoint supplemental geometry per Point child, at the position given
        /// by its point attribute, and attaches each to the feature.
        /// </summary>
        private static void MakeDatumPointFromPoint(ICadDagComponent component, XPathNodeIterator dtmPointIterator,
            int featureId, bool isModelItemHidden)
        {
            XPathNodeIterator pointIterator = dtmPointIterator.Current.Select("Point");
            while (pointIterator.MoveNext())
            {
                var pointName = ReadString(pointIterator, "name");
                var pointId = ReadInt(pointIterator, "id");
                ICadSupplementalGeometry cadPoint =
                    CreateSupplementalGeometry(component, SupplementalGeometryType.ImportedPoint, pointId, pointName);
                var position = new Vector3d(ReadString(pointIterator, "point"));
                cadPoint.CreateDatumPoint(position);

                AddSuppGeomToFeatureMap(featureId, cadPoint);
                if (isModelItemHidden)
                    SupplementalGeometryIsHidden.Add(cadPoint, true);
            }
        }

        /// <summary>
        /// Builds the persistent id from the geometry type's CAD value, the component id and the
        /// item id. It then wraps that id and the type value in the "=[pid(pid);type(type)]="
        /// identity form, using invariant culture so numbers never take locale separators.
        /// </summary>
        private static ICadSupplementalGeometry CreateSupplementalGeometry(ICadDagComponent component,
            SupplementalGeometryType sgType, int id,
            string name)
        {
            var pid = MakePersistentId(GetJtkPmiCadTypeValue(sgType), component.Id, id);
            var identityString = string.Format(CultureInfo.InvariantCulture, "=[{0}(pid);{1}(type)]=", pid,
                GetJtkPmiTypeValue(sgType));
            // The new geometry gets the item name as both its name and its published name, and is
            // added to the component before it is returned.
            ICadSupplementalGeometry cadDim = component.CreateCadGeometry(identityString, sgType);
            cadDim.Name = name;
            cadDim.PublishedName = name;
            component.AddGeometry(cadDim);
            return cadDim;
        }

        /// <summary>
        /// Creates no geometry. Each Quilt child is matched by owner, id, name and type to
        /// supplemental geometry that already exists, and every match is attached to the feature
        /// and marked hidden when requested.
        /// </summary>
        private static void MapCosmeticThreadQuiltFeatures(XPathNodeIterator qfIterator, int featureId,
            bool isModelItemHidden)
        {
            XPathNodeIterator quiltIterator = qfIterator.Current.Select("Quilt");
            while (quiltIterator.MoveNext())
            {
                var ownerName = ReadString(quiltIterator, "ownerName");
                var ownerType = ReadString(quiltIterator, "ownerType");
                var name = ReadString(quiltIterator, "name");
                var id = ReadInt(quiltIterator, "id");
                var quiltType = ReadString(quiltIterator, "type");
                var suppGeomType = GetSuppGeomTypeFromTypeString(quiltType);
                // The matches are copied into a list before the loop, so the loop does not iterate
                // the lookup result directly.
                List<ICadSupplementalGeometry> suppGeoms =
                    new List<ICadSupplementalGeometry>(FindSupplementalGeometries(ownerName, ownerType, id, name, suppGeomType));
                foreach (ICadSupplementalGeometry suppGeom in suppGeoms)
                {
                    AddSuppGeomToFeatureMap(featureId, suppGeom);
                    if (isModelItemHidden)
                        SupplementalGeometryIsHidden.Add(suppGeom, true);
                }
            }
        }

        /// <summary>
        /// Each Axis child becomes a PmiSplitLine supplemental geometry drawn as a datum axis
        /// between point1 and point2, with Center font and width 0.2.
        /// </summary>
        private static void MakeDatumAxisFromAxis(ICadDagComponent component, XPathNodeIterator axisFeatureIterator,
            int featureId, bool isModelItemHidden)
        {
            XPathNodeIterator axisIterator = axisFeatureIterator.Current.Select("Axis");
            while (axisIterator.MoveNext())
            {
                var axisName = ReadString(axisIterator, "name");
                var axisId = ReadInt(axisIterator, "id");
                ICadSupplementalGeometry cadAxis = CreateSupplementalGeometry(component,
                    SupplementalGeometryType.PmiSplitLine, axisId, axisName);

                var position1 = new Vector3d(ReadString(axisIterator, "point1"));
                var position2 = new Vector3d(ReadString(axisIterator, "point2"));
                // The axis colour falls back to the default datum axis colour when the attribute
                // is missing.
                var axisColorAttr = GetXmlColorAttribute(axisIterator, "color") ?? GetDefaultDatumAxisColor();
                cadAxis.CreateDatumAxis(position1, position2, axisColorAttr, LineFont.Center, 0.2f);

                AddSuppGeomToFeatureMap(featureId, cadAxis);
                if (isModelItemHidden)
                    SupplementalGeometryIsHidden.Add(cadAxis, true);

                //Keep the SuppGeom with Curve IDs in a hash map
                if (!ComponentId2CurveId2SuppGeomCurveMap.ContainsKey(component.Id))
                    ComponentId2CurveId2SuppGeomCurveMap.Add(component.Id,
                        new Dictionary<int, ICadSupplementalGeometry>());
                // Axes are also indexed with the curve ids so a lookup by item id finds them, with
                // the first registration for an id kept.
                if (!ComponentId2CurveId2SuppGeomCurveMap[component.Id].ContainsKey(axisId))
                    ComponentId2CurveId2SuppGeomCurveMap[component.Id].Add(axisId, cadAxis);
            }
        }

        /// <summary>
        /// Appends to the feature's list, creating the list on first use. The same geometry can be
        /// appended more than once for one feature.
        /// </summary>
        private static void AddSuppGeomToFeatureMap(int valbezaFeatureId, ICadSupplementalGeometry suppGeom)
        {
            if (!ValbezaFeatureId2SuppGeomMap.ContainsKey(valbezaFeatureId))
                ValbezaFeatureId2SuppGeomMap.Add(valbezaFeatureId,
                    new List<ICadSupplementalGeometry>());
            ValbezaFeatureId2SuppGeomMap[valbezaFeatureId].Add(suppGeom);
        }

        /// <summary>
        /// Each Surface child becomes an ImportedPlane whose drawn outline is a rectangle on the
        /// plane through origin with normal e3, sized to the component's cached geometry bounding
        /// box.
        /// </summary>
        private static void MakeDatumPlaneFromSurface(ICadDagComponent component,
            XPathNodeIterator planeFeatureIterator, int featureId, bool isModelItemHidden)
        {
            XPathNodeIterator surfaceIterator = planeFeatureIterator.Current.Select("Surface");
            while (surfaceIterator.MoveNext())
            {
                var surfaceName = ReadString(surfaceIterator, "name");
                var surfaceId = ReadInt(surfaceIterator, "id");

                var planeOrigin = new Vector3d(ReadString(surfaceIterator, "origin"));
                var planeNormal = new Vector3d(ReadString(surfaceIterator, "e3"));
                var plane = new Plane3d(planeOrigin, planeNormal);
                var bbox = GetComponentGeometryBBox(component);
                var planeOutline = GeneratePlaneOutline(plane, bbox);

                ICadSupplementalGeometry cadPlane = CreateSupplementalGeometry(component,
                    SupplementalGeometryType.ImportedPlane, surfaceId, surfaceName);
                cadPlane.CreateDatumPlane(planeOutline);

                AddSuppGeomToFeatureMap(featureId, cadPlane);
                if (isModelItemHidden)
                    SupplementalGeometryIsHidden.Add(cadPlane, true);
            }
        }

        // Generates a plane outline that covers the bboxes of the wrapped component.
        private static Vector3d[] GeneratePlaneOutline(Plane3d plane, BBox bbox)
        {
            // The four corners are returned in order around the rectangle: (+vec2,+vec1),
            // (-vec2,+vec1), (-vec2,-vec1), (+vec2,-vec1).
            var planeOutline = new Vector3d[4];

            // degenerate case
            if (bbox.IsEmpty())
            {
                // An empty bounding box gives four coincident corners at the default vector, so
                // the plane has no drawn area.
                planeOutline[0] = planeOutline[1] = planeOutline[2] = planeOutline[3] = new Vector3d();
                return planeOutline;
            }

            // The rectangle is centred on the bounding box centre projected onto the plane, so it
            // stays on the plane even when the box centre does not.
            plane.ProjectPointOntoPlane(bbox.Center(), out var projPt);


            // Find two orthogonal vectors that lie on the plane
            var vec1 = plane.NormalVector.AnyOrthogonalVector().Normalize();
            // vec1 is perpendicular to the normal and vec2 is perpendicular to both, giving an
            // orthonormal pair in the plane.
            var vec2 = vec1.Cross(plane.NormalVector).Normalize();


            // Determine how long these vectors should be to cover bbox in relevant direction
            var axis1 = new Axis(projPt, projPt.Add(vec2));
            var axis2 = new Axis(projPt, projPt.Add(vec1));


            // Since we're planning on using the diagonal corners of the
            // outline as the bbox of the result, the outline drives the spreadOnAxis
            // to be as large as the width of the bbox. In order to create half of this
            // large area as part of our outline, we need to scale the relevant spread by
            // 0.5. In order to get the box to slightly overlap the bbox, we're scaling
            // by an additional 0.006.
            var spreadOnAxis1 = axis1.CalculateBoxSpreadOnAxis(bbox) * 1.006;
            // Worked example: a box spread of 100 along vec2 becomes 100.6, so vec2 is scaled to
            // 50.3 and the outline reaches 50.3 either side of the centre along that direction.
            var spreadOnAxis2 = axis2.CalculateBoxSpreadOnAxis(bbox) * 1.006;
            vec2.ScaleInPlace(spreadOnAxis1 / 2);
            vec1.ScaleInPlace(spreadOnAxis2 / 2);

            planeOutline[0] = projPt.Add(vec2).Add(vec1);
            planeOutline[1] = projPt.Subtract(vec2).Add(vec1);
            planeOutline[2] = projPt.Subtract(vec2).Subtract(vec1);
            planeOutline[3] = projPt.Add(vec2).Subtract(vec1);

            return planeOutline;
        }

        /// <summary>
        /// The box is computed once per component id, with argument true, and reused afterwards.
        /// Geometry added to the component later does not change the cached value.
        /// </summary>
        private static BBox GetComponentGeometryBBox(ICadDagComponent component)
        {
            if (!ComponentId2GeometryBboxDictionary.ContainsKey(component.Id))
                ComponentId2GeometryBboxDictionary.Add(component.Id, component.CalculateBoundingBox(true));
            return ComponentId2GeometryBboxDictionary[component.Id];
        }

        /// <summary>
        /// Same caching as the geometry box but with argument false, kept in a separate dictionary
        /// so the two boxes never overwrite each other.
        /// </summary>
        private static BBox GetComponentGeomPlusGdtBBox(ICadDagComponent component)
        {
            if (!ComponentId2GeomPlusGdtBboxDictionary.ContainsKey(component.Id))
                ComponentId2GeomPlusGdtBboxDictionary.Add(component.Id, component.CalculateBoundingBox(false));
            return ComponentId2GeomPlusGdtBboxDictionary[component.Id];
        }


        //"PMI/Component" processing
        private static void ReplacePartMeshes(ICadDocument cadDocument, XPathDocument xPathDocument)
        {
            // Each /PMI/Component entry names an owner, resolved to zero or more components whose
            // meshes are replaced or extended.
            var componentIterator = xPathDocument.CreateNavigator().Select("/PMI/Component");
            var visited = new HashSet<ICadDagComponent>();

            while (componentIterator.MoveNext())
            {
                var valbezaComponentId = ReadInt(componentIterator, "id");
                var ownerName = ReadString(componentIterator, "ownerName");
                var ownerType = ReadString(componentIterator, "type");
                var components = FindNamedPartForMeshReplace(ownerName, ownerType, valbezaComponentId);
                foreach (var component in components)
                {
                    // The visited set makes only the first entry that resolves to a component act
                    // on it; later entries resolving to the same component are skipped.
                    if (!visited.Contains(component))
                    {
                        visited.Add(component);
                    }
                    else continue;
                    if (ownerType == "PART")
                    {
                        // A PART owner is cast to ICadPart. Its optional ComponentColor becomes
                        // the default colour, and its SimpReps child drives the mesh replacement.
                        var part = (ICadPart)component;
                        var color = GetXmlColor(componentIterator, "ComponentColor");
                        if (color != null)
                            part.DefaultColor = color;
                        if (componentIterator.Current.MoveToChild("SimpReps", ""))
                        {
                            ProcessPartSimpReps(componentIterator, part);
                            // Returns the shared navigator to the Component element, so the
                            // Harness check below and the next entry's attribute reads start from
                            // the right node.
                            componentIterator.Current.MoveToParent();
                        }
                    }

                    // The Harness check runs for parts and assemblies alike, after the SimpReps
                    // step has restored the navigator.
                    if (componentIterator.Current.MoveToChild("Harness", ""))
                    {
                        if (ownerType == "PART")
                        {
                            var part = (ICadPart)component;
                            ProcessWireHarness(componentIterator, part);
                        }
                        else
                        {
                            //make a part, add a component, and add the harness
                            var assembly = (ICadAssembly)component;
                            var part = cadDocument.GetProduct().CreateCadPart();
                            part.Name = ownerName;
                            part.ResetPublishedName(string.Copy(ownerName));
                            part.ActionId = 0;
                            part.QuarantineDudPart();
                            var instance = cadDocument.GetProduct().CreateCadInstance();
                            instance.ReferencedEntity = part;
                            instance.Name = ownerName;
                            instance.ResetPublishedName(string.Copy(ownerName));
                            instance.ActionId = 0;
                            assembly.AddInstance(instance);
                            AllCreatedComponents.Add(new CreatedComponent(ownerName, "PART", valbezaComponentId, part));
                            ProcessWireHarness(componentIterator, part);
                        }

                        componentIterator.Current.MoveToParent();
                    }
                }
            }

            // The occurrence tree is rebuilt once, after every harness part instance has been
            // added to its assembly.
            cadDocument.GetProduct().RebuildOccurrenceTree();
        }

        /// <summary>
        /// Builds a welded mesh from the PartMesh of each SimpRep. A lone representation replaces
        /// the part mesh outright, while several are added as named bodies with face pids shifted
        /// so bodies do not collide.
        /// </summary>
        private static void ProcessPartSimpReps(XPathNodeIterator componentIterator, ICadPart part)
        {
            var repIterator = componentIterator.Current.Select("SimpRep");
            // The count is taken before iterating. It decides between the single-representation
            // path and the multi-body path, even if some representations later turn out to have no
            // PartMesh.
            var repCount = repIterator.Count;
            //old Creo files that predate this feature
            //offset by zero
            PartBodyFacePidOffsets.Clear();
            PartBodyFacePidOffsets.Add(0);

            while (repIterator.MoveNext())
            {
                var repName = ReadString(repIterator, "name");
                PartMesh newMesh = null;
                if (repIterator.Current.MoveToChild("PartMesh", ""))
                {
                    newMesh = BuildPartMesh(repIterator).WeldVertices(0.000001);
                    repIterator.Current.MoveToParent();
                }

                // A representation without a PartMesh is skipped and adds no offset entry.
                if (newMesh == null) continue;

                if (repCount == 1)
                {
                    part.ReplacePartMesh(newMesh);
                    continue;
                }

                // The highest pid is read before renumbering, so adding the offset below gives the
                // renumbered maximum. An empty mesh gives -1, which leaves the next offset equal
                // to the current one.
                var highestPidInThisMesh = GetHighestFacePid(newMesh);
                //get offset from previous working mesh count
                var offset = PartBodyFacePidOffsets[PartBodyFacePidOffsets.Count - 1];
                //renumber if necessary
                if (offset != 0)
                    RenumberFacePids(newMesh, offset);

                // Worked example: a first body with pids 0 to 9 pushes 10, and a second body with
                // pids 0 to 4 is shifted to 10 to 14 and pushes 4 + 1 + 10 = 15.
                var newBodyMax = highestPidInThisMesh + 1 + offset;
                //add offset to list
                PartBodyFacePidOffsets.Add(newBodyMax);
                part.AddNamedBodyWithoutFacePidOffsets(newMesh, repName);
            }
        }

        /// <summary>
        /// Adds the offset in place to every tri-strip face pid of the mesh.
        /// </summary>
        private static void RenumberFacePids(IPartMesh mesh, int facePidOffset)
        {
            foreach (var facet in mesh.TriStripFaceList) facet.FacePid += facePidOffset;
        }

        /// <summary>
        /// Returns the largest face pid in the mesh, or -1 when it has no tri-strip faces.
        /// </summary>
        private static int GetHighestFacePid(IPartMesh mesh)
        {
            var max = -1;
            foreach (var facet in mesh.TriStripFaceList)
            {
                if (max < facet.FacePid)
                    max = facet.FacePid;
            }

            return max;
        }

        /// <summary>
        /// Appends the harness tessellation to a copy of the part's current mesh, then welds
        /// vertices within 0.000001 and replaces the part mesh with the result.
        /// </summary>
        private static void ProcessWireHarness(XPathNodeIterator harnessIterator, ICadPart part)
        {
            var meshWithCableData = part.GetMesh()
                .Copy(); //Copy here because if part was earlier created as a dud part, the part may not have a mesh
            var cableIterator = harnessIterator.Current.Select("Cable");
            // With Cable children, each cable is built as its own mesh and appended in order.
            // Without them, the Harness element itself is read for SurfaceMesh children.
            if (cableIterator.Count > 0)
            {
                while (cableIterator.MoveNext())
                {
                    var tempCableMesh = BuildPartMesh(cableIterator);
                    meshWithCableData.Append(tempCableMesh);
                }
            }
            else
            {
                var tempCableMesh = BuildPartMesh(harnessIterator);
                meshWithCableData.Append(tempCableMesh);
            }

            var weldedMeshWithCableData = meshWithCableData.WeldVertices(0.000001);
            part.ReplacePartMesh(weldedMeshWithCableData);
        }

        /// <summary>
        /// Builds a tri-strip mesh in which each SurfaceMesh adds one face carrying the surface id
        /// as its pid, its strips, its Points and its Normals.
        /// </summary>
        private static IPartMesh BuildPartMesh(XPathNodeIterator meshIterator)
        {
            IPartMesh returnVal = new PartMesh();
            returnVal.PartMeshType = PartMeshType.TRI_STRIPS;
            var surfaceIterator = meshIterator.Current.Select("SurfaceMesh");
            while (surfaceIterator.MoveNext())
            {
                // The position count before this surface is where its points will be appended. It
                // is passed with each strip string so the strip is read relative to the positions
                // this surface adds.
                var vertexListStartIndex = returnVal.PositionList.Count;

                var faceId = ReadInt(surfaceIterator, "surfaceId");
                var color = GetXmlColorAttribute(surfaceIterator, "color");
                var triStripFace = color != null ? new TriStripFace(color) : new TriStripFace();
                triStripFace.FacePid = faceId;
                // HasColorAttribute records whether the face colour came from the XML rather than
                // the face default.
                triStripFace.HasColorAttribute = color != null;

                var stickyTriIterator = surfaceIterator.Current.Clone();
                // Every attribute from tri0 onward, in document order, is read as one strip.
                if (stickyTriIterator.MoveToAttribute("tri0", ""))
                {
                    do
                    {
                        var stickyTriString = stickyTriIterator.Value;
                        var triStrip = new TriStrip { vertexList = GetIntsFromString(stickyTriString, vertexListStartIndex) };
                        triStripFace.StripData.Add(triStrip);
                    } while (stickyTriIterator.MoveToNextAttribute());
                }

                returnVal.AddFace(triStripFace);
                if (surfaceIterator.Current.MoveToChild("Points", ""))
                {
                    var pvalIterator = surfaceIterator.Current.Clone();
                    if (pvalIterator.MoveToAttribute("v0", ""))
                    {
                        // Each point is mapped to its own position index, so the
                        // vertex-to-position map stays one to one.
                        var vertexStartIndex = vertexListStartIndex;
                        do
                        {
                            string pval = pvalIterator.Value;
                            returnVal.PositionList.Add(new Coords3f(new Vector3d(pval)));
                            returnVal.Vertex2PositionMap.Add(vertexStartIndex++);
                        } while (pvalIterator.MoveToNextAttribute());
                    }

                    surfaceIterator.Current.MoveToParent();
                }

                if (surfaceIterator.Current.MoveToChild("Normals", ""))
                {
                    var normalsIterator = surfaceIterator.Current.Clone();
                    if (normalsIterator.MoveToAttribute("v0", ""))
                    {
                        // Normal indices count from the same start as positions, so each surface's
                        // Normals line up one for one with its Points.
                        var normalStartIndex = vertexListStartIndex;
                        do
                        {
                            string nval = normalsIterator.Value;
                            returnVal.NormalList.Add(new Coords3f(new Vector3d(nval)));
                            returnVal.Vertex2NormalMap.Add(normalStartIndex++);
                        } while (normalsIterator.MoveToNextAttribute());
                    }

                    surfaceIterator.Current.MoveToParent();
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Reads the attribute, which is an empty string when absent, converts the Creo note text
        /// to Unicode, and stores it on the entity under the same key. The converted text is
        /// returned.
        /// </summary>
        private static string TransferImportedAttrib(string key, XPathNodeIterator fromIterator,
            ICadEntity toDimension)
        {
            var noteText = TranslateCreoNoteTextToUnicode(fromIterator.Current.GetAttribute(key, ""));
            toDimension.AddImportedAttributeValue(key, noteText);
            return noteText;
        }

        private static void TransferImportedGtolAttrib(int gTolIndex, string key, XPathNodeIterator gtolIterator,
            ICadEntity toDimension)
        {
            // With the QIP toolkit option on, the attribute is stored under its plain key with the
            // Unicode conversion applied.
            if (CoreToolkitFactory.Instance.IsQipEnabled)
            {
                TransferImportedAttrib(key, gtolIterator, toDimension);
                return;
            }
            // Otherwise the key is prefixed with the tolerance index, e.g. index 2 and key "value"
            // give "gt2_value", and the raw attribute text is stored without conversion.
            var appenededKey = "gt" + gTolIndex + "_" + key;
            toDimension.AddImportedAttributeValue(appenededKey, gtolIterator.Current.GetAttribute(key, ""));
        }
    }
}
