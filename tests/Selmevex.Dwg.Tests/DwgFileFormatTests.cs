/*
 * Drives DwgFileFormat through the calls the recipe runner makes and checks what each one leaves
 * behind. A refused write creates no file. A failed read still hands back a document. In a batch
 * of named options, one bad value is reported while the other values still take effect.
 */
using System.Collections.Specialized;
using System.IO;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Dwg.Tests
{
    /// <summary>
    /// The format as the recipe runner uses it: the write licence check, the import's error path
    /// and the recipe's named options.
    /// </summary>
    [Collection(DwgCollection.Name)]
    public class DwgFileFormatTests
    {
        [Fact]
        public void WriteStopsAtTheLicenceCheck()
        {
            var product = new DwgProduct();
            string file = TestMesh.TempFile(".dwg");
            // Seeded with a non-null value so that the later null check shows the refused write
            // clears the id through the ref.
            string documentId = "unchanged";

            IOutputArgs result = new DwgFileFormat().WriteDocument(file, product.Document, 1, new ProgressTracker(), ref documentId);

            Assert.False(result.Success);
            Assert.Equal("Required license to write DWG files could not be obtained.", result.ErrorMessage);
            Assert.Null(documentId);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void MissingFileEndsInTheImportsErrorPath()
        {
            // Starts null, and the last assertion only passes because ReadDocument fills the ref
            // with a document even when the read fails.
            ICadDocument document = null;

            IOutputArgs result = new DwgFileFormat().ReadDocument(TestMesh.TempFile(".dwg"), ref document, 1, new ProgressTracker());

            Assert.False(result.Success);
            Assert.Equal("eFileNotFound", result.ErrorMessage);
            Assert.Null(document.GetProduct().RootAssembly);
        }

        [Fact]
        public void BadNamedOptionIsReportedAndTheOthersAreApplied()
        {
            var format = new DwgFileFormat();
            // ListDictionary keeps insertion order, so the rejected PartMeshType is neither the
            // first nor the last entry, and the three other entries, before and after it, are each
            // checked as applied.
            var options = new ListDictionary
            {
                { "Selmevex.Core.CadAdapter.Export.Dwg.LengthUnit", "Millimeters" },
                { "Selmevex.Core.CadAdapter.Export.Dwg.PartMeshType", "Triangles" },
                { "Selmevex.Core.CadAdapter.Export.Dwg.UseBlockReferences", false },
                { "Selmevex.Core.CadAdapter.Import.Dwg.RepairMeshData", true }
            };

            IOutputArgs result = format.SetNamedOptions(options);

            Assert.False(result.Success);
            Assert.StartsWith("Selmevex.Core.CadAdapter.Export.Dwg.PartMeshType has bad setting", result.ErrorMessage);
            Assert.Equal(ELengthUnit.Millimeters, format.GetDwgExportOptions().LengthUnit);
            Assert.False(format.GetDwgExportOptions().UseBlockReferences);
            Assert.True(format.GetDwgImportOptions().RepairMeshData);
        }
    }
}
