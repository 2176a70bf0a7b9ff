using System;
using System.IO;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Formats.Tests
{
    /// <summary>
    /// A tessellated product as an import leaves it: a root assembly with two instances of a
    /// square plate (one moved 0.1 m along X) and one of a red bracket in a sub-assembly.
    /// Lengths are in meters.
    /// </summary>
    internal sealed class MeshProduct
    {
        public MeshProduct(EMeshGeneration meshGeneration = EMeshGeneration.CreateOrUpdate)
        {
            Document = new CadDocument();
            Product = Document.GetProduct();
            Root = Document.CreateRootAssembly();
            Plate = AddPart("Plate", meshGeneration, null);
            Bracket = AddPart("Bracket", meshGeneration, Color4f.Red);
            SubAssembly = Product.CreateCadAssembly();
            SubAssembly.Name = SubAssembly.PublishedName = "Frame";
            AddInstance(Root, Plate, "Plate.1", 0.0);
            AddInstance(Root, Plate, "Plate.2", 0.1);
            AddInstance(Root, SubAssembly, "Frame.1", 0.0);
            AddInstance(SubAssembly, Bracket, "Bracket.1", 0.0);
            Product.RebuildOccurrenceTree();
        }

        public CadDocument Document { get; }
        public ICadProduct Product { get; }
        public ICadAssembly Root { get; }
        public ICadAssembly SubAssembly { get; }
        public ICadPart Plate { get; }
        public ICadPart Bracket { get; }

        /// <summary>
        /// A 10 mm square in the XY plane: one strip of four vertices, two triangles.
        /// </summary>
        public static PartMesh Square(Color4f faceColor)
        {
            var mesh = new PartMesh();
            mesh.PositionList.Add(new Coords3f(0f, 0f, 0f));
            mesh.PositionList.Add(new Coords3f(0.01f, 0f, 0f));
            mesh.PositionList.Add(new Coords3f(0f, 0.01f, 0f));
            mesh.PositionList.Add(new Coords3f(0.01f, 0.01f, 0f));
            mesh.NormalList.Add(new Coords3f(0f, 0f, 1f));
            var face = faceColor == null ? new TriStripFace() : new TriStripFace(faceColor);
            face.FacePid = 1;
            var strip = new TriStrip();
            for (int i = 0; i < 4; i++)
            {
                mesh.Vertex2PositionMap.Add(i);
                mesh.Vertex2NormalMap.Add(0);
                strip.vertexList.Add(i);
            }
            face.StripData.Add(strip);
            mesh.TriStripFaceList.Add(face);
            return mesh;
        }

        public static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "formats-" + Guid.NewGuid().ToString("N") + extension);
        }

        private ICadPart AddPart(string name, EMeshGeneration meshGeneration, Color4f faceColor)
        {
            ICadPart part = Document.CreateCadPart();
            part.Name = part.PublishedName = name;
            part.SetMesh("test", Square(faceColor), new MeshControls { MeshGeneration = meshGeneration }, 0, false, 0);
            return part;
        }

        private void AddInstance(ICadAssembly owner, ICadDagComponent component, string name, double x)
        {
            ICadInstance instance = Product.CreateCadInstance();
            var transform = new Matrix4x4();
            transform.SetTranslate(x, 0, 0);
            instance.SetTransform(transform);
            instance.Name = instance.PublishedName = name;
            instance.ReferencedEntity = component;
            owner.AddInstance(instance);
        }
    }

    /// <summary>
    /// Products share process-wide object types, so the tests run one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class ProductCollection
    {
        public const string Name = "Product";
    }
}
