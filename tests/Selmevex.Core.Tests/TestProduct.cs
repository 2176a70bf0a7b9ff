using System.Collections.Generic;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Core.Tests
{
    /// <summary>
    /// A small product built the way an importer builds one: a root assembly holding a bolt and
    /// a plate, with imported attributes, a GD&amp;T annotation and a view on the plate.
    /// </summary>
    internal sealed class TestProduct
    {
        public const int ImportActionId = 1;

        private TestProduct()
        {
            // The object types are shared by every document of the process: start the project
            // afresh, as a new import does.
            StandardDynamicObjectTypes.Clear();
            Document = new CadDocument();
            Product = Document.GetProduct();
            Root = Document.CreateRootAssembly();
            Bolt = AddPart("Bolt", "Steel", "M8,M10");
            Plate = AddPart("Plate", "Aluminium", "A,B");
            BoltInstance = AddInstance(Bolt);
            PlateInstance = AddInstance(Plate);

            Gdt = Plate.CreateCadGdtAnnotation("flatness-1", GdtType.FeatureControlFrame);
            Gdt.Name = Gdt.PublishedName = "Flatness";
            Plate.AddGdt(Gdt);

            View = Product.CreateNamedView("Front", RenderMode.Default, ImportActionId, Plate);
            ((CadDocDagComponent)Plate).AddView(View);

            Product.RebuildOccurrenceTree();
        }

        public CadDocument Document { get; }
        public ICadProduct Product { get; }
        public ICadAssembly Root { get; }
        public ICadPart Bolt { get; }
        public ICadPart Plate { get; }
        public ICadInstance BoltInstance { get; }
        public ICadInstance PlateInstance { get; }
        public ICadGdtAnnotation Gdt { get; }
        public INamedView View { get; }

        /// <summary>
        /// Builds the product and makes it the document the recipe commands work on.
        /// </summary>
        public static TestProduct Open()
        {
            var product = new TestProduct();
            CoreToolkitFactory.Instance.SetCadDocument(product.Document);
            return product;
        }

        private ICadPart AddPart(string name, string material, string sizes)
        {
            ICadPart part = Document.CreateCadPart();
            part.Name = part.PublishedName = name;
            part.ActionId = ImportActionId;
            AddAttribute(part, "Material", material);
            AddAttribute(part, "Sizes", sizes);
            return part;
        }

        /// <summary>
        /// Gives the entity an attribute as imported from its CAD file.
        /// </summary>
        public static void AddAttribute(ICadEntity entity, string name, object value)
        {
            ((CadDocEntity)entity).AddImportedAttributeValue(name, value);
            entity.FinishAttributeImport(ImportActionId, new List<string>(), false);
        }

        private ICadInstance AddInstance(ICadPart part)
        {
            ICadInstance instance = Product.CreateCadInstance();
            instance.SetTransform(new Matrix4x4());
            instance.Name = instance.PublishedName = part.Name + ".1";
            instance.ReferencedEntity = part;
            instance.ActionId = ImportActionId;
            Root.AddInstance(instance);
            return instance;
        }
    }

    /// <summary>
    /// Tests that build products share the process-wide object types and the factory's document,
    /// so they run one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class ProductCollection
    {
        public const string Name = "Product";
    }
}
