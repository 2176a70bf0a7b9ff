using System;
using System.IO;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;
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

        public static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "dwg-" + Guid.NewGuid().ToString("N") + extension);
        }

        private ICadPart AddPart(string name, string layer, Color4f color, double x)
        {
            ICadPart part = Document.CreateCadPart();
            part.Name = part.PublishedName = name;
            part.Layer = layer;
            part.SetMesh("test", Square(color), new MeshControls { MeshGeneration = EMeshGeneration.B_Rep }, 0, false, 0);

            ICadInstance instance = Product.CreateCadInstance();
            var transform = new Matrix4x4();
            transform.SetTranslate(x, 0, 0);
            instance.SetTransform(transform);
            instance.Name = instance.PublishedName = name + ".1";
            instance.ReferencedEntity = part;
            Root.AddInstance(instance);
            return part;
        }

        private static PartMesh Square(Color4f color)
        {
            var mesh = new PartMesh();
            mesh.PositionList.Add(new Coords3f(0f, 0f, 0f));
            mesh.PositionList.Add(new Coords3f(0.01f, 0f, 0f));
            mesh.PositionList.Add(new Coords3f(0f, 0.01f, 0f));
            mesh.PositionList.Add(new Coords3f(0.01f, 0.01f, 0f));
            mesh.NormalList.Add(new Coords3f(0f, 0f, 1f));
            var face = new TriStripFace(color) { FacePid = 1 };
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
