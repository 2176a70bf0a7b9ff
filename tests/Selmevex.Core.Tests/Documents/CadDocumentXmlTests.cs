/*
 * Round-trip tests for CadDocument XML: Write puts a document under a CgxFileFormat root element,
 * and Read loads that text into a new CadDocument. A round trip is checked either by writing the
 * read document again and comparing the text, or by looking at the parts, instances, attributes,
 * documents and pages that were read back. The cases cover indented and one-line input, older page
 * elements that lack rotation settings, suppressed imported attributes and the original placement
 * of instances.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Core.Tests.Documents
{
    [Collection(ProductCollection.Name)]
    public class CadDocumentXmlTests
    {
        /// <summary>
        /// An imported attribute id, used to check that a part's current value and its original
        /// value both survive a round trip.
        /// </summary>
        private static readonly DynamicAttributeId Material = DynamicAttributeId.CreateImportedId("Material");

        /// <summary>
        /// Writes the document as the CGX root element, indented as document files are.
        /// </summary>
        private static string Write(CadDocument document)
        {
            var text = new StringBuilder();
            // The writer is disposed before ToString is called, so all of its output is in the
            // StringBuilder by then.
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true }))
            {
                // ReadXml is given the reader while it stands on this wrapping element, as Read
                // shows.
                writer.WriteStartElement("CgxFileFormat");
                document.WriteXml(writer);
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        private static CadDocument Read(string xml)
        {
            var document = new CadDocument();
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                // MoveToContent skips any XML declaration and leaves the reader on the root
                // element.
                reader.MoveToContent();
                document.ReadXml(reader);
            }
            return document;
        }

        [Fact]
        public void ProductWrittenToXmlReadsBackEqual()
        {
            var product = TestProduct.Open();
            // Gives the bolt instance a Torque value and changes the bolt's Material from its
            // imported "Steel" to "Brass".
            TestProduct.AddAttribute(product.BoltInstance, "Torque", 25.0);
            product.Bolt.SetAttributeValue(Material, "Brass", 2);
            string xml = Write(product.Document);

            CadDocument copy = Read(xml);

            // Writing the read document again must give the same text, so any value that is lost
            // or reordered shows up as a difference.
            Assert.Equal(xml, Write(copy));
            ICadProduct read = copy.GetProduct();
            ICadPart bolt = read.Parts.Single(p => p.Name == "Bolt");
            // The new value "Brass" and the original value "Steel" must both come back.
            Assert.Equal(new object[] { "Brass", "Steel" }, new[] { bolt.GetAttributeValue(Material), bolt.GetOriginalAttributeValue(Material) });
            ICadInstance boltInstance = read.RootAssembly.Instances.Single(i => i.ReferencedEntity == bolt);
            Assert.Equal(25.0, boltInstance.GetAttributeValue(DynamicAttributeId.CreateImportedId("Torque")));
            ICadPart plate = read.Parts.Single(p => p.Name == "Plate");
            // The names are sorted first, so this check does not depend on the order of the
            // instances.
            Assert.Equal(new[] { "Bolt", "Plate" }, read.RootAssembly.Instances.Select(i => i.ReferencedEntity.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Flatness" }, plate.GdtAnnotations.Select(g => g.PublishedName));
            Assert.Equal(new[] { "Front" }, plate.Views.Select(v => v.Name));
        }

        [Fact]
        public void DocumentsWrittenWithoutIndentationAllReadBack()
        {
            // A document holding only the imported PDF documents, written on one line.
            StandardDynamicObjectTypes.Clear();
            var document = new CadDocument();
            document.CreateRootAssembly();
            foreach (string name in new[] { "Drawing", "Manual", "Datasheet" })
            {
                // Each of the three PDF documents gets a single page with a two-byte image.
                var page = new CadDocDocumentPage(document, TestProduct.ImportActionId, 0, 1, new byte[] { 1, 2 }, name + ".png", new RotationAngleSetting());
                document.AddDocument(new CadDocDocument(document, TestProduct.ImportActionId, 0,
                    new List<ICadDocDocumentPage> { page }, name, name + ".pdf", 1));
            }
            var text = new StringBuilder();
            // No Indent setting is given, so the whole document is written on one line and the
            // reader cannot depend on whitespace.
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                writer.WriteStartElement("CgxFileFormat");
                document.WriteXml(writer);
                writer.WriteEndElement();
            }

            CadDocument copy = Read(text.ToString());

            // The documents must read back in the order they were added.
            Assert.Equal(new[] { "Drawing", "Manual", "Datasheet" }, copy.Documents.Select(d => d.Name));
            // The example product (parts with views, GD&T and text heights) on one line.
            string example = File.ReadAllText(Examples.FullPath("pump.cgx"));
            // The example file is read once as stored and once with all formatting whitespace
            // removed, and both must write out the same.
            Assert.Equal(Write(Read(example)), Write(Read(XDocument.Parse(example).ToString(SaveOptions.DisableFormatting))));
        }

        [Fact]
        public void RotatedAndProcessedPagesStillNeedAProcessedImageAfterXml()
        {
            StandardDynamicObjectTypes.Clear();
            var document = new CadDocument();
            document.CreateRootAssembly();
            // Three pages: the first is rotated by 90 degrees, the second is built with the extra
            // true argument, and the third has neither.
            var pages = new List<ICadDocDocumentPage>
            {
                new CadDocDocumentPage(document, TestProduct.ImportActionId, 0, 1, new byte[] { 1, 2 }, "1.png", new RotationAngleSetting(RotateFlipType.Rotate90FlipNone)),
                new CadDocDocumentPage(document, TestProduct.ImportActionId, 0, 2, new byte[] { 3, 4 }, "2.png", new RotationAngleSetting(), true),
                new CadDocDocumentPage(document, TestProduct.ImportActionId, 0, 3, new byte[] { 5, 6 }, "3.png", new RotationAngleSetting()),
            };
            document.AddDocument(new CadDocDocument(document, TestProduct.ImportActionId, 0, pages, "Drawing", "Drawing.pdf", 3));

            string xml = Write(document);

            // After the round trip, the rotated page and the page built with true need a processed
            // image, and the plain page does not.
            Assert.Equal(new[] { true, true, false },
                Read(xml).Documents.Single().Pages.Cast<CadDocDocumentPage>().Select(p => p.IsProcessedImageRequired));
            // Files written before these settings were stored still read, as unrotated pages.
            string older = Regex.Replace(xml, " (rotateFlipType|processedOnImport)=\"[^\"]*\"", "");
            // Without those attributes, no page needs a processed image.
            Assert.Equal(new[] { false, false, false },
                Read(older).Documents.Single().Pages.Cast<CadDocDocumentPage>().Select(p => p.IsProcessedImageRequired));
        }

        [Fact]
        public void SuppressedImportedAttributeKeepsItsActionIdThroughXml()
        {
            var product = TestProduct.Open();
            var bolt = (CadDocEntity)product.Bolt;
            // An imported attribute "Finish" is added and then passed to FinishAttributeImport
            // together with the import action id.
            bolt.AddImportedAttributeValue("Finish", "Zinc");
            bolt.FinishAttributeImport(TestProduct.ImportActionId, new List<string> { "Finish" }, false);

            CadDocument copy = Read(Write(product.Document));

            var readBolt = (CadDocEntity)copy.GetProduct().Parts.Single(p => p.Name == "Bolt");
            // After the round trip, "Finish" must still be listed under the same import action id.
            Assert.Contains(DynamicAttributeId.CreateImportedId("Finish"), readBolt.GetImportedAttributeIdsWithActionId(TestProduct.ImportActionId));
        }

        [Fact]
        public void InstancePlacedAfterItsPartIsSetKeepsThatPlacementAsOriginal()
        {
            var product = TestProduct.Open();
            ICadInstance washer = product.Product.CreateCadInstance();
            washer.Name = washer.PublishedName = "Washer.1";
            // The part is set before the transform, which is the order this test is named after.
            washer.ReferencedEntity = product.Bolt;
            var placement = new Matrix4x4();
            placement.SetTranslate(new Vector3d(0, 0, 40));
            washer.SetTransform(placement);
            washer.ActionId = TestProduct.ImportActionId;
            product.Root.AddInstance(washer);

            CadDocument copy = Read(Write(product.Document));

            ICadInstance read = copy.GetProduct().RootAssembly.Instances.Single(i => i.Name == "Washer.1");
            // The matrices are compared through ToString, and the placement set before writing
            // must come back as the original transform.
            Assert.Equal(placement.ToString(), read.OriginalTransform.ToString());
        }
    }
}
