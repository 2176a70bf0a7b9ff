/*
 * Exports MeshProduct with CColladaExport and reads the XML back with LINQ to XML. It checks the
 * unit, the position and normal sources and their index lists, the node tree with its placement
 * matrices, and the chain of references from a node to its effect colour.
 * CColladaExport.TestLoadFromFile gives a one-line summary count after a good export and names the
 * bad index when an index list has been edited out of range.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Formats.Tests
{
    [Collection(ProductCollection.Name)]
    public class ColladaExportTests
    {
        /// <summary>
        /// Taken from the exporter so that lookups use the namespace it writes; a name in any other
        /// namespace would make Element return null.
        /// </summary>
        private static readonly XNamespace Ns = CColladaExport.ColladaNamespace;

        [Fact]
        public void ExportWritesPartGeometryAndPlacedNodes()
        {
            var product = new MeshProduct();
            string file = TestMesh.TempFile(".dae");
            var export = new CColladaExport(new ProgressTracker());

            IOutputArgs result = export.WriteToFile(product.Document, file);

            Assert.True(result.Success, result.ErrorMessage);
            XElement collada = XDocument.Load(file).Root;
            // The product is in metres and the file declares 0.001 m per unit, so the 10 mm square
            // appears below as 0..10 and the 0.1 m move appears as 100.
            Assert.Equal("0.001", (string)collada.Element(Ns + "asset").Element(Ns + "unit").Attribute("meter"));

            XElement plate = collada.Descendants(Ns + "geometry").Single(g => (string)g.Attribute("name") == "Plate");
            XElement mesh = plate.Element(Ns + "mesh");
            var sources = mesh.Elements(Ns + "source").ToList();
            // The four corners in strip order: (0,0), (10,0), (0,10), (10,10). The square is flat,
            // so a single normal (0,0,1) serves every corner.
            Assert.Equal(new double[] { 0, 0, 0, 10, 0, 0, 0, 10, 0, 10, 10, 0 }, Numbers(sources[0].Element(Ns + "float_array").Value));
            Assert.Equal(new double[] { 0, 0, 1 }, Numbers(sources[1].Element(Ns + "float_array").Value));
            XElement triangles = mesh.Element(Ns + "triangles");
            // A strip of four vertices gives two triangles. They read as corners 0-1-2 and 2-1-3,
            // each paired with normal index 0.
            Assert.Equal("2", (string)triangles.Attribute("count"));
            // (position, normal) pairs; the strip's second triangle has its winding turned back.
            Assert.Equal(new double[] { 0, 0, 1, 0, 2, 0, 2, 0, 1, 0, 3, 0 }, Numbers(triangles.Element(Ns + "p").Value));

            XElement root = collada.Element(Ns + "library_visual_scenes").Element(Ns + "visual_scene").Element(Ns + "node");
            // The children keep the order in which MeshProduct added the instances to the root.
            Assert.Equal(new[] { "Plate.1", "Plate.2", "Frame.1" }, root.Elements(Ns + "node").Select(n => (string)n.Attribute("name")));
            XElement plate2 = root.Elements(Ns + "node").ElementAt(1);
            // The 100 in the fourth slot of the first row is the X translation, 0.1 m written in
            // millimetres.
            Assert.Equal(new double[] { 1, 0, 0, 100, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, Numbers(plate2.Element(Ns + "matrix").Value));
            Assert.Equal("#" + (string)plate.Attribute("id"), (string)plate2.Element(Ns + "instance_geometry").Attribute("url"));
            // Frame.1 places the sub-assembly, so the bracket node is nested one level down.
            XElement bracket = root.Elements(Ns + "node").ElementAt(2).Element(Ns + "node");
            // The colour is found by following three references: node to material, material to
            // effect, effect to colour. Each id gets a leading '#' to match the url that points to
            // it.
            string material = (string)bracket.Descendants(Ns + "instance_material").Single().Attribute("target");
            string effect = (string)collada.Descendants(Ns + "material").Single(m => "#" + (string)m.Attribute("id") == material).Element(Ns + "instance_effect").Attribute("url");
            XElement color = collada.Descendants(Ns + "effect").Single(e => "#" + (string)e.Attribute("id") == effect).Descendants(Ns + "color").Single();
            Assert.Equal(new double[] { 1, 0, 0, 1 }, Numbers(color.Value));

            IOutputArgs check = export.TestLoadFromFile(file);
            Assert.True(check.Success, check.ErrorMessage);
            // 2 geometries (plate and bracket), 5 nodes (scene root, three instances, bracket
            // child), 4 triangles: two per geometry, not per placement.
            Assert.Equal("2 geometries, 5 nodes, 4 triangles", check.ErrorMessage);
            File.Delete(file);
        }

        [Fact]
        public void OptionsChooseStripsUnitAndWhetherEmptyAssembliesAreKept()
        {
            var product = new MeshProduct();
            ICadAssembly empty = product.Product.CreateCadAssembly();
            empty.Name = empty.PublishedName = "Empty";
            ICadInstance instance = product.Product.CreateCadInstance();
            instance.SetTransform(new Selmevex.Core.Framework.Utility.Math.Matrix4x4());
            instance.Name = instance.PublishedName = "Empty.1";
            instance.ReferencedEntity = empty;
            product.Root.AddInstance(instance);
            string file = TestMesh.TempFile(".dae");
            var export = new CColladaExport(new ProgressTracker());

            Assert.True(export.WriteToFile(product.Document, file).Success);
            // With default options the empty assembly's instance is left out of the node tree.
            Assert.DoesNotContain(XDocument.Load(file).Descendants(Ns + "node"), n => (string)n.Attribute("name") == "Empty.1");

            // The same exporter and path are reused, so this write replaces the file the default
            // write made.
            export.SetExportOptions(new ColladaExportOptions { CreateTriangleStrips = true, DesiredLengthUnit = ELengthUnit.Inches, HideEmptyAssemblies = false });
            Assert.True(export.WriteToFile(product.Document, file).Success);
            XElement collada = XDocument.Load(file).Root;
            Assert.Contains(collada.Descendants(Ns + "node"), n => (string)n.Attribute("name") == "Empty.1");
            XElement unit = collada.Element(Ns + "asset").Element(Ns + "unit");
            Assert.Equal(0.0254, double.Parse((string)unit.Attribute("meter"), CultureInfo.InvariantCulture), 12);
            XElement mesh = collada.Descendants(Ns + "geometry").First().Element(Ns + "mesh");
            // Index 3 is the X of the second corner: 0.01 m / 0.0254 m per inch ≈ 0.3937.
            Assert.Equal(0.01 / 0.0254, Numbers(mesh.Element(Ns + "source").Element(Ns + "float_array").Value)[3], 5);
            XElement strips = mesh.Element(Ns + "tristrips");
            Assert.Equal("1", (string)strips.Attribute("count"));
            // As one strip, the square needs only its four corners in order, each with normal 0,
            // instead of six triangle corners.
            Assert.Equal(new double[] { 0, 0, 1, 0, 2, 0, 3, 0 }, Numbers(strips.Element(Ns + "p").Value));
            File.Delete(file);
        }

        [Fact]
        public void ReadBackRejectsIndexOutsideItsSource()
        {
            string file = TestMesh.TempFile(".dae");
            var export = new CColladaExport(new ProgressTracker());
            Assert.True(export.WriteToFile(new MeshProduct().Document, file).Success);
            XDocument document = XDocument.Load(file);
            XElement p = document.Descendants(Ns + "triangles").First().Element(Ns + "p");
            // The index list begins "0 0". Replacing those three characters with "9 0" makes the
            // first position index 9 while the position source holds only indices 0 to 3.
            p.Value = "9 0" + p.Value.Substring(3);
            document.Save(file);

            IOutputArgs check = export.TestLoadFromFile(file);

            Assert.False(check.Success);
            Assert.Contains("Index 9 is outside source", check.ErrorMessage);
            File.Delete(file);
        }

        private static double[] Numbers(string text)
        {
            // Parsed with the invariant culture so that '.' is read as the decimal point whatever
            // the machine's culture.
            return text.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
