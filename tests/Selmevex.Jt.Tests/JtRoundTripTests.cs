/*
 * Round-trips a small assembly through the JT format and checks what survives. Each round trip
 * builds a document with two instances of one meshed part, a GD&T annotation and a named view. It
 * writes that document and reads it into a fresh one, once in process and once through the
 * translator process the format spawns, then checks names, transforms, face ids, colour,
 * attributes, annotation links and the view. Other tests cover the licence-checked entry points
 * refusing, a missing file, named-option parsing and how JtViewUtil turns an annotation to face a
 * view. CreateBracket, AddInstance, SquareMesh and Strip build the shared fixture, and each test
 * works on one temp file that Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Jt.Tests
{
    /// <summary>
    /// JT export then import through the format's own write and read (the code behind its licence
    /// checks), and the rules those rest on.
    /// </summary>
    public class JtRoundTripTests : IDisposable
    {
        private const int ActionId = 1;
        /// <summary>
        /// A new GUID for each test-class instance gives each test its own path, since xUnit
        /// creates a fresh instance per test.
        /// </summary>
        private readonly string jtFile = Path.Combine(Path.GetTempPath(), "jt_" + Guid.NewGuid().ToString("N") + ".jt");

        public void Dispose()
        {
            // File.Delete does not throw on a missing file, so tests that never write it, or
            // delete it themselves, still dispose without error.
            File.Delete(jtFile);
        }

        [Fact]
        public void ExportThenImportKeepsAssemblyViewAndGdt()
        {
            CadDocument source = CreateBracket(out ICadPart plate);
            ICadProduct product = source.GetProduct();
            ICadAssembly root = product.RootAssembly;
            // The annotation is linked to face pid 2 of the plate, the red face from SquareMesh,
            // so the read can check that the face id is kept.
            ICadGdtAnnotation gdt = root.CreateCadGdtAnnotation("7", GdtType.Dimension);
            gdt.Name = gdt.PublishedName = "Width";
            gdt.AddGdtAssociation(new CoreEntityId(EntityType.Face, 2, plate.Id, null));
            root.AddGdt(gdt);
            INamedView view = product.CreateNamedView("Top", RenderMode.Shaded, ActionId, root);
            view.PublishedName = "Top";
            view.ViewDirection = new Vector3d(0, 0, -1);
            view.UpVector = new Vector3d(0, 1, 0);
            // The view lists the annotation among its shown entities. After the read, this is
            // matched back by SourceCadId, and the annotation is turned to face the view, as the
            // last assertions check.
            view.AddEntityToShow(gdt.TemporaryFingerprint);
            root.AddView(view);
            product.RebuildOccurrenceTree();

            var format = new JtFileFormat();
            // source is passed both as the document to write and as the second document argument,
            // together with the format's current export options.
            IOutputArgs written = format.WriteDocumentSameProcess(jtFile, source, source, format.GetJtExportOptions(), new ProgressTracker());
            Assert.True(written.Success, written.ErrorMessage);

            var target = new CadDocument();
            IOutputArgs read = format.ReadDocumentSameProcess(jtFile, format.GetJtImportOptions(), target, ActionId);
            Assert.True(read.Success, read.ErrorMessage);

            ICadAssembly readRoot = target.GetProduct().RootAssembly;
            Assert.Equal("Bracket", readRoot.Name);
            List<ICadInstance> instances = readRoot.Instances.ToList();
            Assert.Equal(2, instances.Count);
            // Both instances must resolve to the same part object, so the read does not duplicate
            // a part that is placed twice.
            ICadPart readPlate = instances[0].ReferencedPart;
            Assert.Same(readPlate, instances[1].ReferencedPart);
            // M41 holds the x translation, which AddInstance set to 0.5 for the second instance;
            // six decimal places absorb float rounding.
            Assert.Equal(0.5, instances[1].Transform.M41, 6);
            // Face pids 1 and 2 come back in order, and face 2 keeps the red (R = 1) set in
            // SquareMesh.
            Assert.Equal(new[] { 1, 2 }, readPlate.GetMesh().TriStripFaceList.Select(f => f.FacePid));
            Assert.Equal(1f, readPlate.GetMesh().TriStripFaceList[1].Color.R);
            Assert.Equal("Steel", readPlate.GetImportedAttributeValue(new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, "Material", true)));

            ICadGdtAnnotation readGdt = readRoot.GdtAnnotations.Single();
            Assert.Equal(GdtType.Dimension, readGdt.GdtType);
            Assert.Equal("Width", readGdt.PublishedName);
            CoreEntityId face = readGdt.GdtAssociations.Single();
            Assert.Equal(EntityType.Face, face.EntityType);
            Assert.Equal(2, face.EntityId);

            INamedView readView = readRoot.Views.Single();
            Assert.Equal("Top", readView.PublishedName);
            // The view's shown GD&T fingerprint must point at the annotation that was read, by its
            // source CAD id.
            Assert.Equal(readGdt.SourceCadId, readView.EntitiesToShow.OfType<TemporaryGdtFingerprint>().Single().GdtId);
            // The view's GD&T was turned to face the camera on the way in.
            Assert.Equal(1.0, readGdt.Orientation.PlaneNormal.Z, 6);
            // Viewing along (0,0,-1) with up (0,1,0) gives a normal of +Z, opposite the view
            // direction, and an up direction of +Y.
            Assert.Equal(1.0, readGdt.Orientation.PlaneUpDirection.Y, 6);
        }

        [Fact]
        public void OutOfProcessTranslatorWritesAndReadsBack()
        {
            // The spawning path that OnWriteDocument/OnReadDocument take after their licence checks,
            // through CoreTranslator.exe beside the format.
            CadDocument source = CreateBracket(out _);
            source.GetProduct().RebuildOccurrenceTree();
            var format = new SpawningJtFormat();
            IOutputArgs written = format.Write(jtFile, source);
            Assert.True(written.Success, written.ErrorMessage);

            var target = new CadDocument();
            IOutputArgs read = format.Read(jtFile, target);
            Assert.True(read.Success, read.ErrorMessage);
            ICadAssembly readRoot = target.GetProduct().RootAssembly;
            Assert.Equal("Bracket", readRoot.PublishedName);
            Assert.Equal(new[] { "Plate", "Plate" }, readRoot.Instances.Select(i => i.ReferencedPart.Name));
            ICadPart readPlate = readRoot.Instances.First().ReferencedPart;
            Assert.Equal(2, readPlate.GetMesh().TriStripFaceList.Count);
            Assert.Equal("Steel", readPlate.GetImportedAttributeValue(new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, "Material", true)));

            // Once the file is gone, the spawned read fails, and the translator's exit code and
            // not-found message are passed back in the error.
            File.Delete(jtFile);
            IOutputArgs missing = format.Read(jtFile, new CadDocument());
            Assert.False(missing.Success);
            Assert.Contains("exit code 1", missing.ErrorMessage);
            Assert.Contains("not found", missing.ErrorMessage);
        }

        [Fact]
        public void LicenceChecksRefuseReadAndWrite()
        {
            var format = new JtFileFormat();
            ICadDocument document = new CadDocument();
            // ReadDocument and WriteDocument check the licence before doing anything, and both
            // refuse here.
            IOutputArgs read = format.ReadDocument(jtFile, ref document, ActionId, new ProgressTracker());
            Assert.False(read.Success);
            Assert.Contains("NX translation package is required", read.ErrorMessage);

            string documentId = null;
            IOutputArgs write = format.WriteDocument(jtFile, document, ActionId, new ProgressTracker(), ref documentId);
            Assert.False(write.Success);
            Assert.Equal("Required license to write JT files could not be obtained.", write.ErrorMessage);
            // The refused write must leave no file behind.
            Assert.False(File.Exists(jtFile));
        }

        [Fact]
        public void MissingFileFailsTheRead()
        {
            var format = new JtFileFormat();
            // jtFile is never written in this test, so the in-process read reports it as not
            // found.
            IOutputArgs missing = format.ReadDocumentSameProcess(jtFile, format.GetJtImportOptions(), new CadDocument(), ActionId);
            Assert.False(missing.Success);
            Assert.Contains("not found", missing.ErrorMessage);
        }

        [Fact]
        public void NamedOptionsRejectBadGeometryTypeAndKeepGoing()
        {
            var format = new JtFileFormat();
            var options = new ListDictionary
            {
                { "Selmevex.Core.CadAdapter.Import.Jt.LoadGeometryType", "Wireframe" },
                { "Selmevex.Core.CadAdapter.Export.Jt.ExportType", "PerPart" },
            };
            // The bad geometry type fails the call, yet the export type that follows it is still
            // applied, as the next assertion shows.
            IOutputArgs result = format.SetNamedOptions(options);
            Assert.False(result.Success);
            Assert.Contains("LoadGeometryType has bad setting", result.ErrorMessage);
            Assert.Equal(Selmevex.Core.CadUtilities.NX.EJtExportType.PerPart, format.GetJtExportOptions().ExportType);

            // Only monolithic files are written.
            IOutputArgs written = format.WriteDocumentSameProcess(jtFile, new CadDocument(), null, format.GetJtExportOptions(), new ProgressTracker());
            Assert.False(written.Success);
            Assert.Contains("only monolithic", written.ErrorMessage);
        }

        [Fact]
        public void GdtFacesViewAlongUpVectorOrItsOwnUpWhenParallel()
        {
            StandardDynamicObjectTypes.Clear();
            var document = new CadDocument();
            ICadAssembly root = document.CreateRootAssembly();
            ICadGdtAnnotation gdt = root.CreateCadGdtAnnotation("1", GdtType.Profile);
            gdt.Orientation = new GdtOrientation(new Vector3d(0, 0, 1), new Vector3d(1, 0, 0));
            INamedView view = document.GetProduct().CreateNamedView("Side", RenderMode.Shaded, ActionId, root);
            view.ViewDirection = new Vector3d(-2, 0, 0);
            view.UpVector = new Vector3d(0, 1, 1);

            // View direction (-2,0,0) gives a normal of +X. The up vector (0,1,1) has no X part
            // and normalises to (0, √0.5, √0.5), so up X is 0 and up Z is √0.5.
            JtViewUtil.OrientGdtForView(gdt, view);
            Assert.Equal(1.0, gdt.Orientation.PlaneNormal.X, 6);
            Assert.Equal(0.0, gdt.Orientation.PlaneUpDirection.X, 6);
            Assert.Equal(Math.Sqrt(0.5), gdt.Orientation.PlaneUpDirection.Z, 6);

            // An up vector along the view direction gives way to the annotation's own up
            // direction, laid into the new plane.
            view.ViewDirection = new Vector3d(0, -1, 0);
            // Up (0,3,0) is parallel to the view direction (0,-1,0), so it cannot define an up
            // direction.
            view.UpVector = new Vector3d(0, 3, 0);
            // The own up (1,1,0), laid into the plane whose normal is ±Y, becomes (1,0,0).
            gdt.Orientation = new GdtOrientation(new Vector3d(0, 0, 1), new Vector3d(1, 1, 0));
            JtViewUtil.OrientGdtForView(gdt, view);
            Assert.Equal(1.0, gdt.Orientation.PlaneNormal.Y, 6);
            Assert.Equal(1.0, gdt.Orientation.PlaneUpDirection.X, 6);
        }

        /// <summary>
        /// An assembly "Bracket" placing the part "Plate" (steel, a square mesh of two faces) twice.
        /// </summary>
        private static CadDocument CreateBracket(out ICadPart plate)
        {
            // Each call starts from an emptied dynamic object type registry.
            StandardDynamicObjectTypes.Clear();
            var document = new CadDocument();
            ICadProduct product = document.GetProduct();
            ICadAssembly root = document.CreateRootAssembly();
            root.Name = root.PublishedName = "Bracket";
            plate = product.CreateCadPart();
            plate.Name = plate.PublishedName = "Plate";
            plate.ActionId = ActionId;
            ((CadDocEntity)plate).AddImportedAttributeValue("Material", "Steel");
            plate.FinishAttributeImport(ActionId, new List<string>(), false);
            var controls = new MeshControls();
            plate.SetMesh(controls.MakeProcessKey(1e10), SquareMesh(), controls, 1, false, 0);
            // One part placed at x = 0 and at x = 0.5, so the read can check both part sharing and
            // the transform.
            AddInstance(product, root, plate, 0.0);
            AddInstance(product, root, plate, 0.5);
            return document;
        }

        private static void AddInstance(ICadProduct product, ICadAssembly root, ICadPart part, double x)
        {
            ICadInstance instance = product.CreateCadInstance();
            instance.Name = instance.PublishedName = part.Name;
            instance.ReferencedEntity = part;
            var transform = new Matrix4x4();
            // Only the translation is set; the rest of the matrix stays as constructed.
            transform.SetTranslate(x, 0, 0);
            instance.SetTransform(transform);
            root.AddInstance(instance);
        }

        /// <summary>
        /// A unit square of two faces (one triangle each), the second one red.
        /// </summary>
        private static PartMesh SquareMesh()
        {
            var mesh = new PartMesh();
            // Vertex i maps to position i and normal i, so strip indices 0 to 3 name the corners
            // (0,0), (1,0), (1,1), (0,1) directly.
            foreach (var p in new[] { (0f, 0f), (1f, 0f), (1f, 1f), (0f, 1f) })
            {
                mesh.PositionList.Add(new Coords3f(p.Item1, p.Item2, 0f));
                mesh.NormalList.Add(new Coords3f(0f, 0f, 1f));
                mesh.Vertex2PositionMap.Add(mesh.PositionList.Count - 1);
                mesh.Vertex2NormalMap.Add(mesh.NormalList.Count - 1);
            }
            var first = new TriStripFace { FacePid = 1 };
            // Triangle (0,0), (1,0), (1,1).
            first.StripData.Add(Strip(0, 1, 2));
            var second = new TriStripFace(new Color4f(1f, 0f, 0f, 1f)) { FacePid = 2, HasColorAttribute = true };
            // Triangle (0,0), (1,1), (0,1); together the two faces cover the square.
            second.StripData.Add(Strip(0, 2, 3));
            mesh.TriStripFaceList.Add(first);
            mesh.TriStripFaceList.Add(second);
            return mesh;
        }

        /// <summary>
        /// The JT format's hand-over to the out-of-process translator, reached as the format reaches it.
        /// </summary>
        private sealed class SpawningJtFormat : JtFileFormat
        {
            /// <summary>
            /// Exposes the inherited interop read and write with EInteropFormats.JT fixed, so the
            /// test can drive the translator process directly.
            /// </summary>
            public IOutputArgs Read(string fileName, ICadDocument document) => ReadInteropFile(fileName, EInteropFormats.JT, document, ActionId);

            public IOutputArgs Write(string fileName, ICadDocument document) => WriteInteropFile(fileName, document, EInteropFormats.JT, new ProgressTracker());
        }

        private static TriStrip Strip(params int[] vertices)
        {
            var strip = new TriStrip();
            // Three vertices make a strip of a single triangle.
            strip.vertexList.AddRange(vertices);
            return strip;
        }
    }
}
