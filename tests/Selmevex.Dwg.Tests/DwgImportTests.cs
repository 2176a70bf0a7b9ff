/*
 * Writes small drawings as XML text into .dwg temp files, imports them with
 * DwgImport.ReadDwgDocument into a new CadDocument and checks the resulting part, colour, mesh
 * extents, unit scaling and the import message. Each test deletes its file right after the read,
 * before any assert can fail. A separate test checks that DwgHost.FindFile resolves a support file
 * from a pattern-file hint.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Dwg.Tests
{
    /// <summary>
    /// Import rules for entities the export never writes, from a drawing in the stand-in's own
    /// file form.
    /// </summary>
    [Collection(DwgCollection.Name)]
    public class DwgImportTests
    {
        /// <summary>
        /// The Pipes layer uses index 5, blue in the palette tests; the circle is thickened into a
        /// cylinder, the arc has zero thickness, and the solid cannot be handled.
        /// </summary>
        private const string Drawing =
            "<Drawing insunits=\"Meters\">" +
            "<Layer name=\"0\" color=\"aci:7\" /><Layer name=\"Pipes\" color=\"aci:5\" />" +
            "<Block name=\"*Model_Space\" units=\"Meters\">" +
            "<Circle layer=\"Pipes\" center=\"0 0 0\" radius=\"0.05\" thickness=\"0.2\" />" +
            "<Arc layer=\"Pipes\" center=\"0 0 0\" radius=\"1\" startAngle=\"0\" endAngle=\"1\" thickness=\"0\" />" +
            "<Solid3d layer=\"0\" />" +
            "</Block></Drawing>";

        [Fact]
        public void ThickenedCircleBecomesAMeshFlatArcIsSkippedAndSolidIsReported()
        {
            string file = TestMesh.TempFile(".dwg");
            File.WriteAllText(file, Drawing);
            ICadDocument document = new CadDocument();

            // Options are defaults; the result reports success even though one item failed.
            IOutputArgs result = new DwgImport().ReadDwgDocument(file, document, new DwgImportOptions(), 1);
            File.Delete(file);

            // One of three items failed; the rest count as imported, the skipped arc among them.
            Assert.True(result.Success, result.ErrorMessage);
            Assert.Contains("ACW|ACS currently does not handle BRep-solids", result.ErrorMessage);
            // The two counted items are the circle and the skipped arc.
            Assert.EndsWith("2 items were imported.", result.ErrorMessage);
            // Only the circle yields geometry, so the single part is named after its layer and
            // takes the layer's blue.
            ICadPart pipes = document.GetProduct().Parts.Single();
            Assert.Equal("Pipes", pipes.Name);
            Assert.Equal(Color4f.Blue.ToUint32(), pipes.DefaultColor.ToUint32());
            BBox box = pipes.GetMesh().GetBBox();
            // Radius 0.05 around the origin spans x from -0.05 to 0.05, and thickness 0.2 spans z
            // from 0 to 0.2.
            Assert.Equal(-0.05, box.Min.X, 3);
            Assert.Equal(0.05, box.Max.X, 3);
            Assert.Equal(0.0, box.Min.Z, 6);
            Assert.Equal(0.2, box.Max.Z, 6);
            Assert.True(pipes.GetMesh().GetNumberOfPolygons() > 0);
        }

        /// <summary>
        /// Each case draws a circle of radius 1 and thickness 2 in drawing units; e.g. Centimeters
        /// gives a max X of 0.01 m and a max Z of 0.02 m, which divide back to 1 and 2.
        /// </summary>
        [Theory]
        [InlineData("Centimeters", 0.01)]
        [InlineData("Decimeters", 0.1)]
        [InlineData("Kilometers", 1000.0)]
        [InlineData("Microns", 1e-6)]
        [InlineData("Mils", 0.0254e-3)]
        [InlineData("Undefined", 0.0254)]
        public void DrawingUnitsScaleCoordinatesToMetres(string units, double metresPerUnit)
        {
            string file = TestMesh.TempFile(".dwg");
            File.WriteAllText(file,
                "<Drawing insunits=\"" + units + "\"><Layer name=\"Pipes\" color=\"aci:5\" />" +
                "<Block name=\"*Model_Space\" units=\"" + units + "\">" +
                "<Circle layer=\"Pipes\" center=\"0 0 0\" radius=\"1\" thickness=\"2\" />" +
                "</Block></Drawing>");
            ICadDocument document = new CadDocument();

            IOutputArgs result = new DwgImport().ReadDwgDocument(file, document, new DwgImportOptions(), 1);
            File.Delete(file);

            Assert.True(result.Success, result.ErrorMessage);
            BBox box = document.GetProduct().Parts.Single().GetMesh().GetBBox();
            Assert.Equal(1.0, box.Max.X / metresPerUnit, 3);
            Assert.Equal(2.0, box.Max.Z / metresPerUnit, 3);
        }

        [Fact]
        public void HostFindsSupportFileByTheHintsExtension()
        {
            // A GUID makes the name unique; it has no extension, which the hint must supply.
            string name = Path.Combine(Path.GetTempPath(), "dwg-support-" + System.Guid.NewGuid().ToString("N"));
            File.WriteAllText(name + ".pat", "*SOLID");

            // Given the bare name and the pattern-file hint, the host must find the file with
            // ".pat" added.
            string found = new DwgHost().FindFile(name, null, FindFileHint.PatternFile);
            File.Delete(name + ".pat");

            Assert.Equal(name + ".pat", found);
        }
    }
}
