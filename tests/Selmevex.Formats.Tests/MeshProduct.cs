using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Tests;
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

        private ICadPart AddPart(string name, EMeshGeneration meshGeneration, Color4f faceColor)
        {
            ICadPart part = Document.CreateCadPart();
            part.Name = part.PublishedName = name;
            part.SetMesh("test", TestMesh.Square(faceColor), new MeshControls { MeshGeneration = meshGeneration }, 0, false, 0);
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
