using System.IO;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Dwg.Tests
{
    /// <summary>
    /// The job behind the write licence check: a product exported to .dwg and imported back.
    /// The import makes one part per layer, named after it, holding that layer's geometry in
    /// model-space placement.
    /// </summary>
    [Collection(DwgCollection.Name)]
    public class DwgRoundTripTests
    {
        [Fact]
        public void ExportedAssemblyImportsBackWithPartsMeshesColoursAndLayers()
        {
            var product = new DwgProduct();
            string file = TestMesh.TempFile(".dwg");
            var options = new DwgExportOptions
            {
                LengthUnit = ELengthUnit.Millimeters,
                PartMeshType = EDwgPartMeshType.PolyFaceMesh,
                ColorType = EDwgColorType.ByIndex,
                FaceColorScheme = EDwgFaceColorScheme.ByPart,
                UseBlockReferences = true,
                HiddenEdgeAngleInDegrees = 0.5
            };

            IOutputArgs written = new DwgExport().WriteDocument(product.Document, file, options);
            Assert.True(written.Success, written.ErrorMessage);

            ICadDocument imported = new CadDocument();
            IOutputArgs read = new DwgImport().ReadDwgDocument(file, imported, new DwgImportOptions { RepairMeshData = true }, 2);
            File.Delete(file);

            Assert.True(read.Success, read.ErrorMessage);
            // Each block reference counts, and so does each entity of its block.
            Assert.Equal("4 items were imported.", read.ErrorMessage.Trim());
            ICadProduct result = imported.GetProduct();
            Assert.Equal(new[] { "Frame", "Panels" }, result.Parts.Select(p => p.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Frame", "Panels" }, result.RootAssembly.Instances.Select(i => i.Name).OrderBy(n => n));

            ICadPart frame = result.Parts.Single(p => p.Layer == "Frame");
            ICadPart panels = result.Parts.Single(p => p.Layer == "Panels");
            // Red is palette index 1; the plate's blue is on no palette row and goes as RGB.
            Assert.Equal(Color4f.Red.ToUint32(), frame.DefaultColor.ToUint32());
            Assert.Equal(DwgProduct.PlateColor.ToUint32(), panels.DefaultColor.ToUint32());
            Assert.Equal(2, frame.GetMesh().GetNumberOfPolygons());
            Assert.Equal(2, panels.GetMesh().GetNumberOfPolygons());
            // Written in millimetres, read back in metres, placed by the block reference.
            AssertBox(panels.GetMesh().GetBBox(), 0.1, 0.11);
            AssertBox(frame.GetMesh().GetBBox(), 0.0, 0.01);
        }

        [Fact]
        public void FacesWithoutBlocksCarryTheirOwnColours()
        {
            var product = new DwgProduct();
            string file = TestMesh.TempFile(".dwg");
            var options = new DwgExportOptions
            {
                LengthUnit = ELengthUnit.Inches,
                PartMeshType = EDwgPartMeshType.Faces3D,
                ColorType = EDwgColorType.ByIndex,
                FaceColorScheme = EDwgFaceColorScheme.ByFace,
                UseBlockReferences = false,
                HiddenEdgeAngleInDegrees = 0.5
            };

            IOutputArgs written = new DwgExport().WriteDocument(product.Document, file, options);
            Assert.True(written.Success, written.ErrorMessage);
            ICadDocument imported = new CadDocument();
            IOutputArgs read = new DwgImport().ReadDwgDocument(file, imported, new DwgImportOptions(), 2);
            File.Delete(file);

            Assert.True(read.Success, read.ErrorMessage);
            ICadPart panels = imported.GetProduct().Parts.Single(p => p.Layer == "Panels");
            PartMesh mesh = panels.GetMesh();
            // The flat square goes out as one four-cornered 3D face, which comes back as two
            // triangles in one face of the entity's colour.
            TriStripFace face = Assert.Single(mesh.TriStripFaceList);
            Assert.True(face.HasColorAttribute);
            Assert.Equal(DwgProduct.PlateColor.ToUint32(), face.Color.ToUint32());
            Assert.Equal(2, mesh.GetNumberOfPolygons());
            AssertBox(mesh.GetBBox(), 0.1, 0.11);
        }

        private static void AssertBox(BBox box, double minX, double maxX)
        {
            Assert.Equal(minX, box.Min.X, 6);
            Assert.Equal(maxX, box.Max.X, 6);
            Assert.Equal(0.0, box.Min.Y, 6);
            Assert.Equal(0.01, box.Max.Y, 6);
        }
    }
}
