using System.Linq;
using Selmevex.Core.Framework.Documents;
using Xunit;

namespace Selmevex.Core.Tests.Documents
{
    [Collection(ProductCollection.Name)]
    public class CadDocumentModelTests
    {
        [Fact]
        public void CopiedPartOwnsItsOwnOverlayTextBoxes()
        {
            var product = TestProduct.Open();
            var plate = (CadDocDagComponent)product.Plate;
            ICadOverlayTextBox note = plate.CreateCadOverlayTextBox("note-1");
            note.RichText = "Deburr";
            plate.AddOverlayTextBox(note);

            var copy = (CadDocDagComponent)product.Document.CopyCadPart(product.Plate, "Plate copy", "Plate copy", TestProduct.ImportActionId, true);
            ICadOverlayTextBox copiedNote = copy.OverlayTextBoxes.Single();
            copiedNote.RichText = "Polish";
            copy.AddOverlayTextBox(copy.CreateCadOverlayTextBox("note-2"));

            Assert.Same(copy, copiedNote.OwnerComponent);
            Assert.Equal(new[] { "Deburr" }, plate.OverlayTextBoxes.Select(b => b.RichText));
        }
    }
}
