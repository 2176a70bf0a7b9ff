/*
 * Drives the Parasolid kernel wrapper against one shared kernel session. Test bodies are built
 * directly with the PK and CPk calls, saved as transmit files through the kernel, then loaded,
 * walked, tessellated, coloured, saved again and imported into a CadDocument through PsImport. The
 * constructor makes a fresh temp folder and gets the singleton kernel, and Dispose shuts the
 * kernel down and deletes the folder, so each test starts and ends on its own. Further tests check
 * the XT format's licence refusal, error handling, hole filling and region counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PkKernel;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Selmevex.Core.Component.Cad.Implementation.Toolkits;
using Selmevex.Core.Component.Cad.Parasolid;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Kernel.Tests
{
    /// <summary>
    /// The kernel jobs: load, walk, tessellate, colour and save a part file; error paths; import
    /// into a document; the feature rules the wrappers rest on.
    /// </summary>
    [Collection("kernel session")]
    public class KernelTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps the files of each test apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "kernel-tests-" + Guid.NewGuid().ToString("N"));
        private readonly ICadKernel kernel;

        public KernelTests()
        {
            Directory.CreateDirectory(folder);
            // The singleton is created on first use; Dispose shuts it down after every test.
            kernel = Selmevex.Core.Component.Cad.Implementation.Toolkits.Kernel.GetSingletonCadKernelCreateIfNeeded();
        }

        public void Dispose()
        {
            kernel.KernelShutdown(true);
            // Recursive, so saved files inside are removed too.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes a transmit file through the kernel: an assembly "bracket" placing a cube part
        /// "block" (side 2, moved by 5 along X).
        /// </summary>
        private string WriteCubeAssembly(string fileName)
        {
            // Cube(2) gives six quads of side 2 that close into a solid.
            PK.BODY_create(PkBodyType.Solid, Cube(2), out int body);
            CPkPartLib.SetName(body, "block");
            int assembly = CPkAssemblyLib.CreateAssembly();
            CPkAssemblyLib.SetName(assembly, "bracket");
            var placement = new Matrix4x4();
            placement.SetTranslate(5, 0, 0);
            // Translation 5 along X; later asserts read it back as M41, so the translation sits in
            // the matrix's fourth row.
            CPkInstanceLib.SetName(CPkInstanceLib.CreateInstance(assembly, body, placement), "block-1");
            string path = Path.Combine(folder, fileName);
            IKernelAssembly root = kernel.GetFactory().CreateKernelAssembly(kernel, new KernelId(assembly));
            Assert.True(kernel.SaveFile(path, EInteropFormats.Parasolid, root, new ExportOptions()).Success);
            // Clears the session, so later loads start from the file alone.
            kernel.Clear();
            return path;
        }

        /// <summary>
        /// Six quad faces of an axis-aligned cube with one corner at the origin; P scales unit
        /// coordinates by s, e.g. s 2 turns (1,1,1) into (2,2,2).
        /// </summary>
        private static List<double[][]> Cube(double s)
        {
            double[] P(double x, double y, double z) => new[] { x * s, y * s, z * s };
            return new List<double[][]>
            {
                new[] { P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0) },
                new[] { P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1) },
                new[] { P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1) },
                new[] { P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0) },
                new[] { P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0) },
                new[] { P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1) }
            };
        }

        [Fact]
        public void LoadWalkTessellateColourAndSaveAPartFile()
        {
            string path = WriteCubeAssembly("bracket.x_t");

            Assert.True(kernel.LoadFile(path, EInteropFormats.Parasolid, new ImportOptions(), out IKernelAssembly root).Success);
            Assert.Equal("bracket", root.GetName());
            IKernelInstance instance = root.GetInstances().Single();
            Assert.Equal("block-1", instance.GetName());
            Assert.Equal(5, instance.GetPlacement().M41);
            IKernelPart part = instance.GetInstancedPart();
            Assert.Equal("block", part.GetName());

            PartMesh mesh = new PartMesh();
            // The tessellation keeps one entry per cube face.
            Assert.True(part.Tessellate(new MeshControls(), ref mesh, out uint stamp, out bool doubleSided).Success);
            Assert.Equal(6, mesh.FaceCount);
            Assert.Equal(12, mesh.TriStripFaceList.Sum(f => f.StripData.Count));
            Assert.False(doubleSided);
            Assert.Equal(2.0, part.GetBoundIngBox().Size(), 6);

            // Colours the third face's persistent id red, then saves to a binary file and reloads
            // it to check the colour and id survive.
            int pid = part.GetFacePids()[2];
            Assert.True(part.ColorFaces(new List<int> { pid }, new Color4f(1f, 0f, 0f)));
            string saved = Path.Combine(folder, "coloured.x_b");
            Assert.True(kernel.SaveFile(saved, EInteropFormats.Parasolid, root, new ExportOptions()).Success);
            kernel.Clear();

            Assert.True(kernel.LoadFile(saved, EInteropFormats.Parasolid, new ImportOptions(), out IKernelAssembly again).Success);
            IKernelPart reloaded = again.GetInstances().Single().GetInstancedPart();
            Assert.True(reloaded.FindFaceByPersistentId(pid).HasColorAttribute());
            // Exactly one face carries colour, so colouring did not spread to the other faces.
            Assert.Equal(1, reloaded.GetKernelFaces().Count(f => f.HasColorAttribute()));
            Assert.Null(reloaded.FindFaceByPersistentId(9999));
        }

        [Fact]
        public void ABadFileOrAnInterruptedSessionEndsInCheckForError()
        {
            string bad = Path.Combine(folder, "bad.x_t");
            File.WriteAllText(bad, "this is no transmit file");
            // The load fails with a readable message and leaves the out assembly null.
            IOutputArgsAssert(kernel.LoadFile(bad, EInteropFormats.Parasolid, new ImportOptions(), out IKernelAssembly root), "not a transmit file");
            Assert.Null(root);

            // An interrupt makes the kernel's next call fail as aborted (945), which CheckForError
            // turns into OperationCanceledException.
            Assert.True(((Selmevex.Core.Component.Cad.Implementation.Toolkits.Kernel)kernel).SessionInterrupt());
            Assert.Throws<OperationCanceledException>(() => CPkAssemblyLib.CreateAssembly());
        }

        /// <summary>
        /// Checks the result failed and its message contains the given text.
        /// </summary>
        private static void IOutputArgsAssert(Selmevex.Core.Framework.Utility.IOutputArgs args, string message)
        {
            Assert.False(args.Success);
            Assert.Contains(message, args.ErrorMessage);
        }

        [Fact]
        public void PsImportBuildsTheDocumentFromATransmitFile()
        {
            string path = WriteCubeAssembly("bracket.xmt_txt");
            var document = new CadDocument();

            var args = new PsImport(document, kernel).ImportInteropFile(path, EInteropFormats.Parasolid, new ImportOptions());

            Assert.True(args.Success, args.ErrorMessage);
            ICadProduct product = document.GetProduct();
            // The file's assembly becomes the document's root.
            ICadInstance placed = product.RootAssembly.Instances.Single();
            Assert.Equal("block-1", placed.Name);
            Assert.Equal(5, placed.Transform.M41);
            Assert.Equal("block", placed.ReferencedPart.Name);
            Assert.Equal(6, placed.ReferencedPart.CurrentFaceCount);
            // The import leaves no Parasolid parts in the session.
            Assert.Equal(0, ((Selmevex.Core.Component.Cad.Implementation.Toolkits.Kernel)kernel).GetNumberOfParasolidPartsInSession());
        }

        /// <summary>
        /// The recipe's ImportCmd reaches the XT format through the factory; without the NX
        /// translation package installed the format refuses before the kernel is used.
        /// </summary>
        [Fact]
        public void XtImportThroughTheFactoryIsRefusedWithoutTheNxPackage()
        {
            string path = WriteCubeAssembly("bracket.x_t");
            var format = (ICadFileFormat)CoreToolkitFactory.Instance.GetFormat(EFactoryTypes.XT_FORMAT);
            Assert.IsType<XtFileFormat>(format);
            // A precondition: with the NX read licence present the test fails here instead of
            // testing the refusal.
            Assert.False(FormatHelpers.IsNXReadLicensed());

            ICadDocument document = null;
            // The document starts null and is passed by reference for the format to fill.
            var result = format.ReadDocument(path, ref document, 1, null);

            Assert.False(result.Success);
            Assert.Contains("NX translation package is required", result.ErrorMessage);
        }

        [Fact]
        public void SmallConvexHolesAreFoundAndFilledLargeOnesKept()
        {
            // A 10 by 10 sheet in the z 0 plane; its one face gets a hole of side 1 at (2,2) and
            // one of side 4 at (5,5).
            PK.BODY_create(PkBodyType.Sheet, new List<double[][]> { new[] { new double[] { 0, 0, 0 }, new double[] { 10, 0, 0 }, new double[] { 10, 10, 0 }, new double[] { 0, 10, 0 } } }, out int plate);
            int face = CPkPartLib.GetFaceIds(plate)[0];
            PK.FACE_add_hole(face, Square(2, 2, 1));
            PK.FACE_add_hole(face, Square(5, 5, 4));
            IKernelPart part = kernel.GetFactory().CreateKernelPart(kernel, new KernelId(plate));

            // Limit 3 counts only the side-1 hole; limit 10 counts both.
            Assert.Equal(1, CPkPartLib.FindNumConvexInnerLoops(plate, 3));
            Assert.Equal(2, CPkPartLib.FindNumConvexInnerLoops(plate, 10));
            // Fills the small hole only; a second call finds none left and returns false.
            Assert.True(((KernelPart)part).RemoveConvexInnerLoops(3));
            Assert.Equal(0, CPkPartLib.FindNumConvexInnerLoops(plate, 3));
            Assert.Equal(1, CPkPartLib.FindNumConvexInnerLoops(plate, 10));
            Assert.False(((KernelPart)part).RemoveConvexInnerLoops(3));
        }

        [Fact]
        public void ShellRegionCountHoldsTheSolidRegionAndTheVoid()
        {
            // A closed cube: the solid inside and the void outside.
            PK.BODY_create(PkBodyType.Solid, Cube(2), out int body);
            var part = (KernelPart)kernel.GetFactory().CreateKernelPart(kernel, new KernelId(body));

            Assert.Equal(1, part.GetNumberOfSolidRegions());
            Assert.Equal(2, part.GetNumberOfShellRegions());
        }

        /// <summary>
        /// Corners of an axis-aligned square in the z 0 plane, going up y first; e.g. Square(2, 2,
        /// 1) gives (2,2), (2,3), (3,3), (3,2).
        /// </summary>
        private static double[][] Square(double x, double y, double size)
        {
            return new[] { new[] { x, y, 0 }, new[] { x, y + size, 0 }, new[] { x + size, y + size, 0 }, new[] { x + size, y, 0 } };
        }
    }
}
