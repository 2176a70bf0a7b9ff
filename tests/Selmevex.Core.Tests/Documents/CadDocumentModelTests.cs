/*
 * Checks that CopyCadPart gives the copied part its own overlay text boxes, bodies and bounding
 * box, so that editing the copy leaves the source part as it was. Each test opens a fresh test
 * product and edits only the copy after copying.
 */
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Core.Tests.Documents
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, not in parallel with each other.
    /// </summary>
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

            // The copy is expected to carry exactly one text box, the copied "note-1"; Single
            // fails if it carries none or more.
            var copy = (CadDocDagComponent)product.Document.CopyCadPart(product.Plate, "Plate copy", "Plate copy", TestProduct.ImportActionId, true);
            ICadOverlayTextBox copiedNote = copy.OverlayTextBoxes.Single();
            copiedNote.RichText = "Polish";
            copy.AddOverlayTextBox(copy.CreateCadOverlayTextBox("note-2"));

            // The copied text box must belong to the copy, not to the plate it came from.
            Assert.Same(copy, copiedNote.OwnerComponent);
            // The plate keeps only its own note with its old text, so neither the new text nor
            // "note-2" reached it.
            Assert.Equal(new[] { "Deburr" }, plate.OverlayTextBoxes.Select(b => b.RichText));
        }

        [Fact]
        public void BodiesAndBoxOfACopiedPartAreItsOwn()
        {
            var product = TestProduct.Open();
            product.Bolt.AddNamedBody(new PartMesh(), "Shank");

            ICadPart copy = product.Document.CopyCadPart(product.Bolt, "Bolt copy", "Bolt copy", TestProduct.ImportActionId, true);
            copy.AddNamedBody(new PartMesh(), "Head");
            copy.BBox.Add(new Vector3d(1, 2, 3));

            // The copied "Shank" body comes first, followed by "Head", which was added after the
            // copy was made.
            Assert.Equal(new[] { "Shank", "Head" }, copy.Bodies.Select(b => b.Name));
            Assert.Equal(new[] { "Shank" }, product.Bolt.Bodies.Select(b => b.Name));
            // Adding a point to the copy's box must leave the bolt's box empty.
            Assert.True(product.Bolt.BBox.IsEmpty());
        }
    }
}
