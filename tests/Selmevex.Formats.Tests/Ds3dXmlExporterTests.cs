/*
 * Exports MeshProduct with Ds3dXmlExporter, opens the result as a zip archive and loads its
 * entries as XML. It checks the manifest, the product structure of references, instances and reps,
 * and each part's rep with its face strips, colour and vertex buffer. Further cases cover an
 * export with no tessellation, a part on the "_2sided" layer, and a thread culture that writes
 * decimals with a comma. A local Numbers helper flattens the separated numbers in these files to
 * rounded ints for comparison.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Formats.Tests
{
    [Collection(ProductCollection.Name)]
    public class Ds3dXmlExporterTests
    {
        /// <summary>
        /// The root and rep files use this namespace; Manifest.xml is read without one.
        /// </summary>
        private static readonly XNamespace Ns = "http://www.3ds.com/xsd/3DXML";

        [Fact]
        public void ExportWritesZipWithManifestStructureAndOneRepPerPart()
        {
            var product = new MeshProduct();
            string file = TestMesh.TempFile(".3dxml");

            IOutputArgs result = new Ds3dXmlExporter().WriteTo3dXml(product.Document, file, new Ds3dXmlExportOptions());

            Assert.True(result.Success, result.ErrorMessage);
            // An empty message on success; the bare-part test below gets a warning on a successful
            // result.
            Assert.Equal(string.Empty, result.ErrorMessage);
            using (ZipArchive zip = ZipFile.OpenRead(file))
            {
                // The root file inside the zip takes the output file's own name.
                string rootName = Path.GetFileName(file);
                // Rep entries are named from the part name, an underscore, the part id and
                // ".3DRep".
                string plateRep = "Plate_" + product.Plate.Id + ".3DRep";
                string bracketRep = "Bracket_" + product.Bracket.Id + ".3DRep";
                // One rep per part rather than per placement, plus the manifest and the root file.
                // Both sides are sorted, so the order of entries in the archive does not matter.
                Assert.Equal(new[] { bracketRep, "Manifest.xml", plateRep, rootName }.OrderBy(n => n), zip.Entries.Select(e => e.FullName).OrderBy(n => n));

                Assert.Equal(rootName, Read(zip, "Manifest.xml").Root.Element("Root").Value);

                XElement structure = Read(zip, rootName).Root.Element(Ns + "ProductStructure");
                // The structure's root attribute is the root assembly's id.
                Assert.Equal(product.Root.Id.ToString(), (string)structure.Attribute("root"));
                // The plate is placed twice but written once.
                Assert.Equal(new[] { "root", "Plate", "Frame", "Bracket" }.OrderBy(n => n),
                    structure.Elements(Ns + "Reference3D").Select(r => (string)r.Attribute("name")).OrderBy(n => n));
                XElement plate2 = structure.Elements(Ns + "Instance3D").Single(i => (string)i.Attribute("name") == "Plate.2");
                // An instance points at its reference by the part's id.
                Assert.Equal(product.Plate.Id.ToString(), plate2.Element(Ns + "IsInstanceOf").Value);
                // Nine rotation values followed by the translation, which is scaled by 1000 like
                // the positions: 0.1 m becomes 100.
                Assert.Equal("1 0 0 0 1 0 0 0 1 100 0 0", plate2.Element(Ns + "RelativeMatrix").Value.Trim());
                // Each rep is linked to its zip entry through a "urn:3DXML:" prefix.
                Assert.Equal(new[] { "urn:3DXML:" + bracketRep, "urn:3DXML:" + plateRep }.OrderBy(n => n),
                    structure.Elements(Ns + "ReferenceRep").Select(r => (string)r.Attribute("associatedFile")).OrderBy(n => n));

                XElement rep = Read(zip, bracketRep).Root.Element(Ns + "Root").Element(Ns + "Rep");
                XElement face = rep.Element(Ns + "Faces").Element(Ns + "Face");
                // One strip over the four corners, indices 0 to 3.
                Assert.Equal("0 1 2 3", (string)face.Attribute("strips"));
                XElement color = face.Element(Ns + "SurfaceAttributes").Element(Ns + "Color");
                // Colour channels are written as separate attributes on a 0..1 scale.
                Assert.Equal(new[] { "1", "0", "0" }, new[] { "red", "green", "blue" }.Select(a => (string)color.Attribute(a)));
                XElement buffer = rep.Element(Ns + "VertexBuffer");
                Assert.Equal(new[] { 0, 0, 0, 10, 0, 0, 0, 10, 0, 10, 10, 0 }, Numbers(buffer.Element(Ns + "Positions").Value));
                // Here each vertex carries its own normal: (0,0,1) four times.
                Assert.Equal(new[] { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 }, Numbers(buffer.Element(Ns + "Normals").Value));
            }
            File.Delete(file);
        }

        [Fact]
        public void ExportWithoutTessellationSucceedsWithWarningAndEmptyReps()
        {
            // With B_Rep mesh generation the parts are written without tessellation, as the
            // assertions below show.
            var product = new MeshProduct(EMeshGeneration.B_Rep);
            ICadPart bare = product.Document.CreateCadPart();
            bare.Name = bare.PublishedName = "Bare";
            ICadInstance instance = product.Product.CreateCadInstance();
            instance.SetTransform(new Selmevex.Core.Framework.Utility.Math.Matrix4x4());
            instance.Name = instance.PublishedName = "Bare.1";
            instance.ReferencedEntity = bare;
            product.Root.AddInstance(instance);
            string file = TestMesh.TempFile(".3dxml");

            IOutputArgs result = new Ds3dXmlExporter().WriteTo3dXml(product.Document, file, new Ds3dXmlExportOptions());

            Assert.True(result.Success);
            Assert.StartsWith("The file was exported but contains no tessellation data.", result.ErrorMessage);
            using (ZipArchive zip = ZipFile.OpenRead(file))
            {
                var reps = zip.Entries.Where(e => e.FullName.EndsWith(".3DRep")).Select(e => Read(zip, e.FullName)).ToList();
                // Three reps, one for each part (plate, bracket and bare part), even though none
                // of them holds geometry.
                Assert.Equal(3, reps.Count);
                // Each rep file keeps its Root element but holds no Rep inside it.
                Assert.All(reps, rep => Assert.Null(rep.Root.Element(Ns + "Root").Element(Ns + "Rep")));
            }
            File.Delete(file);
        }

        [Fact]
        public void ExportOfTwoSidedPartWritesBothSidesInItsVertexBuffer()
        {
            var product = new MeshProduct();
            // Putting the bracket on this layer makes the exporter write both faces of the square.
            product.Bracket.Layer = "_2sided";
            string file = TestMesh.TempFile(".3dxml");

            IOutputArgs result = new Ds3dXmlExporter().WriteTo3dXml(product.Document, file, new Ds3dXmlExportOptions());

            Assert.True(result.Success, result.ErrorMessage);
            using (ZipArchive zip = ZipFile.OpenRead(file))
            {
                XElement rep = Read(zip, "Bracket_" + product.Bracket.Id + ".3DRep").Root.Element(Ns + "Root").Element(Ns + "Rep");
                // Collects the strip indices of every face, so the check covers both sides
                // together.
                int[] indices = rep.Element(Ns + "Faces").Elements(Ns + "Face").SelectMany(f => Numbers((string)f.Attribute("strips"))).ToArray();
                XElement buffer = rep.Element(Ns + "VertexBuffer");
                // Eight distinct vertices: four corners for each side.
                Assert.Equal(Enumerable.Range(0, 8), indices.Distinct().OrderBy(i => i));
                // 8 vertices × 3 coordinates = 24 values.
                Assert.Equal(24, Numbers(buffer.Element(Ns + "Positions").Value).Length);
                // The first four normals face -Z and the last four face +Z.
                Assert.Equal(new[] { 0, 0, -1, 0, 0, -1, 0, 0, -1, 0, 0, -1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 }, Numbers(buffer.Element(Ns + "Normals").Value));
            }
            File.Delete(file);
        }

        [Fact]
        public void ExportOnCommaDecimalMachineWritesColoursWithPoints()
        {
            var product = new MeshProduct();
            // 0.5, 0.25 and 0.75 are exact binary fractions, so their text form can be compared
            // exactly.
            product.Plate.DefaultColor = new Selmevex.Core.Framework.Utility.Math.Color4f(0.5f, 0.25f, 0.75f);
            string file = TestMesh.TempFile(".3dxml");
            CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // German formatting uses a comma as the decimal separator, which tests that the
            // colours are written culture-independently.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                IOutputArgs result = new Ds3dXmlExporter().WriteTo3dXml(product.Document, file, new Ds3dXmlExportOptions());
                Assert.True(result.Success, result.ErrorMessage);
            }
            finally
            {
                // Restored in finally so that later tests on this thread do not run under de-DE.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }

            using (ZipArchive zip = ZipFile.OpenRead(file))
            {
                XElement color = Read(zip, "Plate_" + product.Plate.Id + ".3DRep").Root.Element(Ns + "Root").Element(Ns + "Rep")
                    .Element(Ns + "Faces").Element(Ns + "Face").Element(Ns + "SurfaceAttributes").Element(Ns + "Color");
                // Decimal points, not commas, even though the export ran under de-DE.
                Assert.Equal(new[] { "0.5", "0.25", "0.75" }, new[] { "red", "green", "blue" }.Select(a => (string)color.Attribute(a)));
            }
            File.Delete(file);
        }

        private static XDocument Read(ZipArchive zip, string entryName)
        {
            // ZipArchive.GetEntry returns null for a missing name, so a wrong entry name fails
            // here with a NullReferenceException.
            using (Stream stream = zip.GetEntry(entryName).Open())
            {
                return XDocument.Load(stream);
            }
        }

        private static int[] Numbers(string text)
        {
            // Splits on commas as well as spaces and rounds each value to the nearest int, so tiny
            // float errors do not break the int comparisons; parsing uses the invariant culture.
            return text.Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(t => (int)System.Math.Round(double.Parse(t, CultureInfo.InvariantCulture))).ToArray();
        }
    }
}
