using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Dwg.Tests
{
    /// <summary>
    /// A tessellated assembly as an import leaves it: a red bracket on layer "Frame" and a plate of
    /// an off-palette blue on layer "Panels", each a 10 mm square of two triangles, the plate moved
    /// 0.1 m along X. Lengths are in meters.
    /// </summary>
    internal sealed class DwgProduct
    {
        public static readonly Color4f PlateColor = new Color4f(51 / 255f, 102 / 255f, 153 / 255f);

        public DwgProduct()
        {
            Document = new CadDocument();
            Product = Document.GetProduct();
            Root = Document.CreateRootAssembly();
            Bracket = AddPart("Bracket", "Frame", Color4f.Red, 0.0);
            Plate = AddPart("Plate", "Panels", PlateColor, 0.1);
            Product.RebuildOccurrenceTree();
        }

        public CadDocument Document { get; }
        public ICadProduct Product { get; }
        public ICadAssembly Root { get; }
        public ICadPart Bracket { get; }
        public ICadPart Plate { get; }

        private ICadPart AddPart(string name, string layer, Color4f color, double x)
        {
            ICadPart part = Document.CreateCadPart();
            part.Name = part.PublishedName = name;
            part.Layer = layer;
            part.SetMesh("test", TestMesh.Square(color), new MeshControls { MeshGeneration = EMeshGeneration.B_Rep }, 0, false, 0);

            ICadInstance instance = Product.CreateCadInstance();
            var transform = new Matrix4x4();
            transform.SetTranslate(x, 0, 0);
            instance.SetTransform(transform);
            instance.Name = instance.PublishedName = name + ".1";
            instance.ReferencedEntity = part;
            Root.AddInstance(instance);
            return part;
        }
    }

    /// <summary>
    /// Products share process-wide object types and the drawing runtime is process-wide, so the
    /// tests run one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class DwgCollection
    {
        public const string Name = "Dwg";
    }
}
