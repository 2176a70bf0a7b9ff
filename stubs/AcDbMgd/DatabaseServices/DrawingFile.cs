// Stand-in for the CAD system's database API: the stand-in's own drawing file, plain XML. It keeps
// the header's length unit, the layers, and every block definition with its entities:
//
//   <Drawing version="AC1024" insunits="Undefined">
//     <Layer name="0" color="aci:7" />
//     <Viewport name="*Active" target="x y z" viewDirection="x y z" center="x y" height="h" width="w" />
//     <Block name="*Model_Space" units="Millimeters">
//       <BlockReference block="Part1" layer="Red" color="ByLayer" transform="16 values, row by row" />
//       <PolyFaceMesh layer="0" color="ByLayer">
//         <Vertex at="x y z" />  <FaceRecord vertices="1 2 3 0" color="rgb:255,0,0" />
//       </PolyFaceMesh>
//       <Face corners="x y z x y z x y z x y z" edges="1 1 1 1" />
//       <Circle center="x y z" radius="r" thickness="t" />
//       <Arc center="x y z" radius="r" startAngle="a" endAngle="b" thickness="t" />
//       <Surface><Circle ... /></Surface>
//       <PolygonMesh type="SimpleMesh" m="2" n="2" mDensity="0" nDensity="0"><Vertex at="x y z" />...</PolygonMesh>
//       <SubDMesh smoothLevel="0"><Vertex at="x y z" />...<Faces>3 0 1 2</Faces></SubDMesh>
//       <Solid3d />  <Body />  <Region />
//     </Block>
//   </Drawing>
//
// Colours are "ByLayer", "aci:N" or "rgb:R,G,B"; numbers are culture-neutral.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Reads and writes a database as the stand-in's XML drawing file.
    /// </summary>
    internal static class DrawingFile
    {
        private const string RootName = "Drawing";

        internal static void Write(Database database, string fileName, DwgVersion version)
        {
            var root = new XElement(RootName,
                new XAttribute("version", version),
                new XAttribute("insunits", database.Insunits));
            foreach (LayerTableRecord layer in database.LayerTable.Records)
            {
                root.Add(new XElement("Layer", new XAttribute("name", layer.Name), new XAttribute("color", layer.Color.ToText())));
            }
            foreach (ViewportTableRecord viewport in database.ViewportTable.Records)
            {
                root.Add(new XElement("Viewport", new XAttribute("name", viewport.Name),
                    new XAttribute("target", PointsToText(viewport.Target)),
                    new XAttribute("viewDirection", PointsToText(new Point3d(viewport.ViewDirection.X, viewport.ViewDirection.Y, viewport.ViewDirection.Z))),
                    new XAttribute("center", string.Join(" ", Format(viewport.CenterPoint.X), Format(viewport.CenterPoint.Y))),
                    new XAttribute("height", viewport.Height), new XAttribute("width", viewport.Width)));
            }
            foreach (BlockTableRecord block in database.BlockTable.Records)
            {
                var blockElement = new XElement("Block", new XAttribute("name", block.Name), new XAttribute("units", block.Units));
                foreach (ObjectId id in block.EntityIds)
                {
                    blockElement.Add(WriteEntity(database, (Entity)database.ObjectOf(id)));
                }
                root.Add(blockElement);
            }
            // The file is plain XML, not the binary DWG format that the real Database.SaveAs
            // writes. The version argument only goes into the root's version attribute and does
            // not change what is written.
            new XDocument(root).Save(fileName);
        }

        internal static void Read(Database database, Stream stream)
        {
            XElement root;
            try
            {
                // The real ReadDwgFile reads binary DWG, but this accepts only the XML that Write
                // produces. Input that is not XML, or whose root is not Drawing, is reported as
                // eBadDwgHeader.
                root = XDocument.Load(stream).Root;
            }
            catch (XmlException)
            {
                throw new Runtime.Exception("eBadDwgHeader");
            }
            if (root == null || root.Name != RootName)
            {
                throw new Runtime.Exception("eBadDwgHeader");
            }
            try
            {
                database.Insunits = ParseEnum<UnitsValue>((string)root.Attribute("insunits"));
                foreach (XElement layerElement in root.Elements("Layer"))
                {
                    var layer = new LayerTableRecord();
                    layer.SetNameUnchecked((string)layerElement.Attribute("name"));
                    layer.Color = Color.FromText((string)layerElement.Attribute("color"));
                    database.AddLayer(layer);
                }
                foreach (XElement viewportElement in root.Elements("Viewport"))
                {
                    var viewport = new ViewportTableRecord();
                    viewport.SetNameUnchecked((string)viewportElement.Attribute("name"));
                    viewport.Target = ParsePoints((string)viewportElement.Attribute("target"))[0];
                    Point3d direction = ParsePoints((string)viewportElement.Attribute("viewDirection"))[0];
                    viewport.ViewDirection = new Vector3d(direction.X, direction.Y, direction.Z);
                    double[] center = ((string)viewportElement.Attribute("center")).Split(' ')
                        .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    viewport.CenterPoint = new Point2d(center[0], center[1]);
                    viewport.Height = (double)viewportElement.Attribute("height");
                    viewport.Width = (double)viewportElement.Attribute("width");
                    database.AddViewport(viewport);
                }
                // Every block is defined before any entity is read, so that a reference may name a
                // block that comes later in the file.
                var blockElements = root.Elements("Block").ToList();
                foreach (XElement blockElement in blockElements)
                {
                    var block = new BlockTableRecord();
                    block.SetNameUnchecked((string)blockElement.Attribute("name"));
                    block.Units = ParseEnum<UnitsValue>((string)blockElement.Attribute("units"));
                    database.AddBlock(block);
                }
                foreach (XElement blockElement in blockElements)
                {
                    var block = (BlockTableRecord)database.ObjectOf(database.BlockTable[(string)blockElement.Attribute("name")]);
                    block.UpgradeOpen();
                    foreach (XElement entityElement in blockElement.Elements())
                    {
                        ReadEntity(database, block, entityElement);
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is NullReferenceException)
            {
                throw new Runtime.Exception("eBadDwgFile");
            }
        }

        private static XElement WriteEntity(Database database, Entity entity)
        {
            var element = new XElement(entity.GetType().Name, new XAttribute("layer", entity.Layer), new XAttribute("color", entity.Color.ToText()));
            switch (entity)
            {
                case BlockReference reference:
                    element.Add(new XAttribute("block", ((BlockTableRecord)database.ObjectOf(reference.BlockTableRecord)).Name),
                        new XAttribute("transform", reference.BlockTransform.ToText()));
                    break;
                case PolyFaceMesh mesh:
                    foreach (ObjectId id in mesh)
                    {
                        DBObject subentity = database.ObjectOf(id);
                        if (subentity is PolyFaceMeshVertex vertex)
                        {
                            element.Add(new XElement("Vertex", new XAttribute("at", PointsToText(vertex.Position))));
                        }
                        else
                        {
                            var face = (FaceRecord)subentity;
                            element.Add(new XElement("FaceRecord",
                                new XAttribute("vertices", string.Join(" ", Enumerable.Range(0, 4).Select(i => face.GetVertexAt((short)i)))),
                                new XAttribute("color", face.Color.ToText())));
                        }
                    }
                    break;
                case Face face3d:
                    element.Add(new XAttribute("corners", PointsToText(Enumerable.Range(0, 4).Select(i => face3d.GetVertexAt((short)i)).ToArray())),
                        new XAttribute("edges", string.Join(" ", Enumerable.Range(0, 4).Select(i => face3d.IsEdgeVisibleAt(i) ? 1 : 0))));
                    break;
                case Circle circle:
                    element.Add(new XAttribute("center", PointsToText(circle.Center)), new XAttribute("radius", circle.Radius),
                        new XAttribute("thickness", circle.Thickness));
                    break;
                case Arc arc:
                    element.Add(new XAttribute("center", PointsToText(arc.Center)), new XAttribute("radius", arc.Radius),
                        new XAttribute("startAngle", arc.StartAngle), new XAttribute("endAngle", arc.EndAngle),
                        new XAttribute("thickness", arc.Thickness));
                    break;
                case Surface surface:
                    element.Add(WriteEntity(database, surface.Profile));
                    break;
                case PolygonMesh grid:
                    element.Add(new XAttribute("type", grid.PolyMeshType), new XAttribute("m", grid.MSize), new XAttribute("n", grid.NSize),
                        new XAttribute("mDensity", grid.MSurfaceDensity), new XAttribute("nDensity", grid.NSurfaceDensity));
                    foreach (ObjectId id in grid)
                    {
                        element.Add(new XElement("Vertex", new XAttribute("at", PointsToText(((PolygonMeshVertex)database.ObjectOf(id)).Position))));
                    }
                    break;
                case SubDMesh subDMesh:
                    element.Add(new XAttribute("smoothLevel", subDMesh.SmoothLevel));
                    foreach (Point3d point in subDMesh.Vertices)
                    {
                        element.Add(new XElement("Vertex", new XAttribute("at", PointsToText(point))));
                    }
                    element.Add(new XElement("Faces", string.Join(" ", subDMesh.FaceArray)));
                    break;
            }
            return element;
        }

        private static void ReadEntity(Database database, BlockTableRecord block, XElement element)
        {
            Entity entity = MakeEntity(database, element);
            block.AppendEntity(entity);
            switch (entity)
            {
                case PolyFaceMesh mesh:
                    foreach (XElement subentity in element.Elements())
                    {
                        if (subentity.Name == "Vertex")
                        {
                            mesh.AppendVertex(new PolyFaceMeshVertex(ParsePoints((string)subentity.Attribute("at"))[0]));
                        }
                        else if (subentity.Name == "FaceRecord")
                        {
                            short[] numbers = ParseNumbers((string)subentity.Attribute("vertices")).Select(n => (short)n).ToArray();
                            var faceRecord = new FaceRecord(numbers[0], numbers[1], numbers[2], numbers[3]);
                            faceRecord.Color = Color.FromText((string)subentity.Attribute("color"));
                            mesh.AppendFaceRecord(faceRecord);
                        }
                    }
                    break;
                case PolygonMesh grid:
                    foreach (XElement vertex in element.Elements("Vertex"))
                    {
                        grid.AppendVertex(new PolygonMeshVertex(ParsePoints((string)vertex.Attribute("at"))[0]));
                    }
                    break;
            }
        }

        private static Entity MakeEntity(Database database, XElement element)
        {
            Entity entity;
            switch (element.Name.LocalName)
            {
                case nameof(BlockReference):
                    entity = new BlockReference(Point3d.Origin, database.BlockTable[(string)element.Attribute("block")])
                    {
                        BlockTransform = Matrix3d.FromText((string)element.Attribute("transform"))
                    };
                    break;
                case nameof(PolyFaceMesh):
                    entity = new PolyFaceMesh();
                    break;
                case nameof(Face):
                    Point3d[] corners = ParsePoints((string)element.Attribute("corners"));
                    int[] edges = ParseNumbers((string)element.Attribute("edges"));
                    entity = new Face(corners[0], corners[1], corners[2], corners[3], edges[0] != 0, edges[1] != 0, edges[2] != 0, edges[3] != 0);
                    break;
                case nameof(Circle):
                    entity = new Circle(ParsePoints((string)element.Attribute("center"))[0], (double)element.Attribute("radius"),
                        (double?)element.Attribute("thickness") ?? 0.0);
                    break;
                case nameof(Arc):
                    entity = new Arc(ParsePoints((string)element.Attribute("center"))[0], (double)element.Attribute("radius"),
                        (double)element.Attribute("startAngle"), (double)element.Attribute("endAngle"),
                        (double?)element.Attribute("thickness") ?? 0.0);
                    break;
                case nameof(Surface):
                    entity = new Surface(MakeEntity(database, element.Elements().Single()));
                    break;
                case nameof(PolygonMesh):
                    entity = new PolygonMesh(ParseEnum<PolyMeshType>((string)element.Attribute("type")),
                        (short)element.Attribute("m"), (short)element.Attribute("n"),
                        (short?)element.Attribute("mDensity") ?? 0, (short?)element.Attribute("nDensity") ?? 0);
                    break;
                case nameof(SubDMesh):
                    var subDMesh = new SubDMesh();
                    var vertices = new Point3dCollection();
                    vertices.AddRange(element.Elements("Vertex").Select(v => ParsePoints((string)v.Attribute("at"))[0]));
                    var faces = new Int32Collection();
                    faces.AddRange(ParseNumbers((string)element.Element("Faces")));
                    subDMesh.SetSubDMesh(vertices, faces, (int?)element.Attribute("smoothLevel") ?? 0);
                    entity = subDMesh;
                    break;
                // A solid, body or region comes back empty, with only its layer and colour. This
                // is because WriteEntity stores none of its shape, whereas a real drawing file
                // keeps a solid's modeler data.
                case nameof(Solid3d):
                    entity = new Solid3d();
                    break;
                case nameof(Body):
                    entity = new Body();
                    break;
                case nameof(Region):
                    entity = new Region();
                    break;
                default:
                    throw new Runtime.Exception("eBadDwgFile");
            }
            entity.Layer = (string)element.Attribute("layer") ?? "0";
            entity.Color = Color.FromText((string)element.Attribute("color"));
            return entity;
        }

        private static T ParseEnum<T>(string text)
            where T : struct
        {
            return text == null ? default(T) : (T)Enum.Parse(typeof(T), text);
        }

        private static string PointsToText(params Point3d[] points)
        {
            return string.Join(" ", points.SelectMany(p => new[] { p.X, p.Y, p.Z }).Select(Format));
        }

        private static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static Point3d[] ParsePoints(string text)
        {
            double[] values = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            if (values.Length == 0 || values.Length % 3 != 0)
            {
                throw new FormatException();
            }
            return Enumerable.Range(0, values.Length / 3).Select(i => new Point3d(values[3 * i], values[3 * i + 1], values[3 * i + 2])).ToArray();
        }

        private static int[] ParseNumbers(string text)
        {
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
