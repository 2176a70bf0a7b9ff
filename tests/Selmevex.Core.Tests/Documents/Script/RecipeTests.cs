/*
 * Builds recipe documents from command arguments, round-trips them through XML and runs them
 * against a test product, then checks the product's attributes, instances and parts. Recipe
 * collects the actions into a document. Write serialises a document inside a CaxFileFormat
 * element. Open writes a recipe and reads it back, so most tests run what a saved file would run.
 * Run executes with a fresh ProgressTracker, and Describe turns its errors into the assertion
 * message. Some tests instead call a document, command-argument or image-generator method directly
 * and check its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Core.Tests.Documents.Script
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so tests sharing
    /// ProductCollection.Name never run in parallel.
    /// </summary>
    [Collection(ProductCollection.Name)]
    public class RecipeTests
    {
        /// <summary>
        /// Imported attribute ids checked on the bolt by the first test; the query token names
        /// Material by its plain string instead.
        /// </summary>
        private static readonly DynamicAttributeId Material = DynamicAttributeId.CreateImportedId("Material");
        private static readonly DynamicAttributeId Sizes = DynamicAttributeId.CreateImportedId("Sizes");

        /// <summary>
        /// xUnit builds a new RecipeTests for every test, so this initializer opens a product per
        /// test.
        /// </summary>
        private readonly TestProduct product = TestProduct.Open();

        /// <summary>
        /// Writes the document inside a CaxFileFormat element, the same root the literal recipe in
        /// the retired-command test uses; indent is false only where a test compares unindented
        /// input.
        /// </summary>
        private static string Write(ICadScriptDocument recipe, bool indent = true)
        {
            var text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = indent }))
            {
                writer.WriteStartElement("CaxFileFormat");
                ((CadScriptDocument)recipe).WriteXml(writer);
                writer.WriteEndElement();
            }
            // Read only after the using block, because disposing the writer flushes the closing
            // element into the builder.
            return text.ToString();
        }

        /// <summary>
        /// Actions are added in argument order; with no arguments the recipe is empty.
        /// </summary>
        private static CadScriptDocument Recipe(params ICommandArgs[] actions)
        {
            var recipe = new CadScriptDocument();
            foreach (ICommandArgs action in actions)
            {
                recipe.AddCommandArg(action);
            }
            return recipe;
        }

        /// <summary>
        /// Writes a recipe holding the actions and opens it again, as a saved recipe is opened.
        /// </summary>
        private static ICadScriptDocument Open(params ICommandArgs[] actions)
        {
            return CadScriptDocument.BuildFromXmlText(Write(Recipe(actions)), false);
        }

        private static IScriptOutputArgs Run(ICadScriptDocument recipe)
        {
            // The recipe is passed both as the one executing and as the script argument.
            return recipe.ExecuteScript(new ProgressTracker(), recipe);
        }

        private static string Describe(IScriptOutputArgs result)
        {
            // Flattens the problem arguments of every error into one "; "-separated text, empty
            // when there are none; one test compares it exactly.
            return string.Join("; ", result.Errors.SelectMany(e => e.ProblemArguments).Select(p => p.ErrorMessage));
        }

        /// <summary>
        /// A query for the components of the given material, carrying the action; the token is
        /// made the way the recipe itself makes generated queries.
        /// </summary>
        private static QueryCmdArgs Query(string name, string material, ICadCommandArgs action)
        {
            // The token matches components whose Material equals the given text, with the
            // attribute id late-bound from the component type.
            DynamicObjectTypeId componentType = StandardDynamicObjectTypes.ComponentType.Id;
            var query = new QueryCmdArgs("QueryCmd") { Name = name };
            query.Query.AddToken(new QueryToken
            {
                ObjectTypeId = componentType,
                Lbaid = LateBindingAttributeIdResolver.CreateLateBindingAttributeId(componentType, "Material"),
                Operator = QueryOperator.Equal,
                Relationship = QueryRelationship.None,
                SearchText = material,
            });
            // The action is attached to the query, so it applies to each component the token
            // matches rather than to a fingerprinted entity.
            query.AddAction(action);
            return query;
        }

        /// <summary>
        /// A null entity leaves the fingerprint null, as for a change carried by a query; the value
        /// may be a {{{...}}} expression evaluated per component.
        /// </summary>
        private static ChangeAttributesCommandArgs Change(ICadEntity entity, DynamicAttributeId attributeId, Type type, string value)
        {
            var change = new ChangeAttributesCommandArgs("ChangeAttributesCmd")
            {
                ApplicableObjectTypeId = StandardDynamicObjectTypes.ComponentType.Id,
                Fingerprint = entity?.Fingerprint,
            };
            change.AddOrUpdateAttributeValue(new ModifiedAttributeValue(attributeId, type, value));
            return change;
        }

        [Fact]
        public void RecipeReadFromXmlRunsItsQueryActionsRegeneratesAndWritesBackTheSame()
        {
            // Splits Sizes on commas, reverses and joins with semicolons, so a Sizes of "M8,M10"
            // becomes "M10;M8".
            var reverseSizes = Change(null, Sizes, typeof(string), "{{{component.Sizes.split(\",\").reverse().join(\";\")}}}");
            var delete = new DeleteCmdArgs("DeleteCmd") { DeleteAction = EPartDeletionMode.Erase };
            // The steel query reaches the bolt and the aluminium query the plate, as the asserts
            // below show.
            ICadScriptDocument recipe = Open(Query("Steel parts", "Steel", reverseSizes), Query("Aluminium parts", "Aluminium", delete));
            // Captured before running, so the last assert proves neither the run nor the
            // regeneration altered the written recipe.
            string xml = Write(recipe);

            IScriptOutputArgs run = Run(recipe);

            Assert.True(run.Success, Describe(run));
            Assert.Equal("M10;M8", product.Bolt.GetAttributeValue(Sizes));
            Assert.Equal("Steel", product.Bolt.GetAttributeValue(Material));
            Assert.False(product.BoltInstance.IsDeleted);
            Assert.True(product.PlateInstance.IsDeleted);

            // Regenerating from the first to the last query must not apply the reversal again,
            // which would give "M8;M10".
            IScriptOutputArgs regenerated = recipe.RegenerateScript(ECadCommandType.Query, ECadCommandType.Query, new ProgressTracker());

            Assert.True(regenerated.Success, Describe(regenerated));
            Assert.Equal("M10;M8", product.Bolt.GetAttributeValue(Sizes));
            Assert.Equal(xml, Write(recipe));
        }

        /// <summary>
        /// Cases: plain text is stored as is; an expression is evaluated against the bolt's value;
        /// an unknown attribute keeps the text; 3 * 2 stays an int 6; 3 / 2 gives 1.5, which no int
        /// holds, so the text "1.5" is stored.
        /// </summary>
        [Theory]
        [InlineData("Finish", "Matt", "Gloss", "Gloss")]
        [InlineData("Finish", "Matt", "{{{component.Finish.toUpperCase()}}}", "MATT")]
        [InlineData("Finish", "Matt", "{{{component.Nope.toUpperCase()}}}", "{{{component.Nope.toUpperCase()}}}")]
        [InlineData("Count", 3, "{{{component.Count * 2}}}", 6)]
        [InlineData("Count", 3, "{{{component.Count / 2}}}", "1.5")]
        public void ChangedValueIsTheEvaluatedExpressionInTheAttributeTypeOrElseTheText(string name, object imported, string value, object expected)
        {
            // The imported value's type, string or int, becomes the attribute type passed to the
            // change.
            TestProduct.AddAttribute(product.Bolt, name, imported);
            var attributeId = DynamicAttributeId.CreateImportedId(name);

            IScriptOutputArgs run = Run(Open(Change(product.Bolt, attributeId, imported.GetType(), value)));

            Assert.True(run.Success, Describe(run));
            Assert.Equal(expected, product.Bolt.GetAttributeValue(attributeId));
        }

        [Fact]
        public void ChangedValueTooLargeForTheAttributeTypeIsStoredAsText()
        {
            TestProduct.AddAttribute(product.Bolt, "Count", 3);
            var count = DynamicAttributeId.CreateImportedId("Count");

            // 3 * 10000000000 is 30000000000, above the int maximum 2147483647, so the value is
            // kept as text.
            IScriptOutputArgs run = Run(Open(Change(product.Bolt, count, typeof(int), "{{{component.Count * 10000000000}}}")));

            Assert.True(run.Success, Describe(run));
            Assert.Equal("30000000000", product.Bolt.GetAttributeValue(count));
        }

        [Fact]
        public void ChangeOfMissingAttributeWarnsAndIsRepairedOutOfTheRecipe()
        {
            // The bolt has no Colour attribute, so the change cannot apply.
            ICadScriptDocument recipe = Open(Change(product.Bolt, DynamicAttributeId.CreateImportedId("Colour"), typeof(string), "Red"));

            IScriptOutputArgs run = Run(recipe);
            // Uses the run's warnings to take the failing change out; being the only command, the
            // recipe ends empty.
            recipe.RepairWarningsInScript(run, product.Document);

            Assert.False(run.Success);
            Assert.Equal("Attribute 'Colour' not found", Describe(run));
            Assert.True(recipe.IsEmpty);
        }

        /// <summary>
        /// The plate starts deleted, so "Bolt.1,Plate.1" for the bolt target means it stays
        /// deleted, while "" for the plate cases means it was restored.
        /// </summary>
        [Theory]
        [InlineData("root", EPartDeletionMode.Erase, EExecuteType.Create, "Bolt.1,Plate.1")]
        [InlineData("Bolt", EPartDeletionMode.Erase, EExecuteType.Create, "Bolt.1,Plate.1")]
        [InlineData("Plate", EPartDeletionMode.LogicalMove, EExecuteType.Create, "")]
        [InlineData("Plate", EPartDeletionMode.Erase, EExecuteType.KeepModel, "")]
        public void DeleteErasesOrRestoresTheTargetInstances(string target, EPartDeletionMode mode, EExecuteType executeMode, string deleted)
        {
            // The plate starts deleted, so that restoring it shows.
            product.PlateInstance.IsDeleted = true;
            // The root case targets the root assembly fingerprint; the others target an instance's
            // fingerprint.
            ICoreFingerprint fingerprint = target == "root" ? new RootAssemblyFingerprint()
                : (target == "Bolt" ? product.BoltInstance : product.PlateInstance).Fingerprint;
            var delete = new DeleteCmdArgs("DeleteCmd") { DeleteAction = mode, ExecuteMode = executeMode, Fingerprint = fingerprint };

            // The execute mode is set on the replayed actions, not saved in the recipe.
            IScriptOutputArgs run = Run(Recipe(delete));

            Assert.True(run.Success, Describe(run));
            // Joins the names of the deleted root instances in their order; empty when none is
            // deleted.
            Assert.Equal(deleted, string.Join(",", product.Root.Instances.Where(i => i.IsDeleted).Select(i => i.Name)));
        }

        [Fact]
        public void DeletedCharmRemovesOnlyItsPartAndInstances()
        {
            // Targets the bolt part; afterwards only the plate's instance is left under the root.
            var charm = new AddCharmCmdArgs { ExecuteMode = EExecuteType.EDITED_ON_DELETED, Fingerprint = product.Bolt.Fingerprint };

            IScriptOutputArgs run = Run(Recipe(charm));

            Assert.True(run.Success, Describe(run));
            Assert.Equal(new[] { "Plate.1" }, product.Root.Instances.Select(i => i.Name));
        }

        [Fact]
        public void CharmRemovedBeforeItEverRanAddsNoPart()
        {
            // This charm was never added to the product, so running its deleted-state add must
            // leave the part list unchanged.
            var arrow = new ArrowCharm(new Vector3d(0, 0, 0), new Vector3d(0, 0, 10), new Vector3d(0, 1, 0)) { Name = "Arrow-1" };
            var add = new AddCharmCmdArgs(arrow) { ExecuteMode = EExecuteType.EDITED_ON_DELETED };

            IScriptOutputArgs run = Run(Recipe(add));

            Assert.True(run.Success, Describe(run));
            Assert.Equal("Bolt,Plate", string.Join(",", product.Product.Parts.Select(p => p.Name)));
        }

        [Fact]
        public void CopyOfACopiedPartCountsOnFromItsNumber()
        {
            // The source already ends in a copy number, so the new copy is expected as "Bolt copy
            // 2" rather than a further suffix.
            product.Bolt.PublishedName = "Bolt copy 1";

            // CreateCopyPartArgs builds the copy command for the bolt; it is replayed as a
            // one-command recipe.
            IScriptOutputArgs run = Run(Recipe(new RestructureProductCmd().CreateCopyPartArgs(product.Bolt)));

            Assert.True(run.Success, Describe(run));
            Assert.Contains("Bolt copy 2", product.Product.Parts.Select(p => p.PublishedName));
        }

        [Fact]
        public void RetiredCommandsAreSkippedAndUnknownOnesRefused()
        {
            // {0} takes the command name; the catalogue is empty and the command has no arguments.
            const string recipe = "<CaxFileFormat><Version>4.5.56.8280</Version><FingerprintCatalog />" +
                                  "<CommandList><CoreCommand><CommandName>{0}</CommandName><CommandArgsList /></CoreCommand></CommandList></CaxFileFormat>";

            // A retired command reads into an empty recipe, while an unknown one makes the read
            // throw with the name in its message.
            Assert.True(CadScriptDocument.BuildFromXmlText(string.Format(recipe, "FillHolesCmd"), false).IsEmpty);
            var error = Assert.Throws<Exception>(() => CadScriptDocument.BuildFromXmlText(string.Format(recipe, "PaintCmd"), false));
            Assert.Equal("Command 'PaintCmd' is unknown.", error.Message);
        }

        [Fact]
        public void RecipeWrittenWithoutIndentationReadsBackTheSame()
        {
            // Each command below fills a different part of the written form: suppressed
            // attributes, attribute settings, process steps with scene info and inspection
            // records.
            var import = new ImportCmdArgs("ImportCmd") { Filename = "pump.cgx", SpecifiedFormatId = FormatIds.CgxFileFormat };
            import.AddSuppressedAttribute(new SuppressedAttributeRecipeInfo(StandardDynamicObjectTypes.ComponentType.Id, "Mass"));
            import.AddSuppressedAttribute(new SuppressedAttributeRecipeInfo(StandardDynamicObjectTypes.ComponentType.Id, "Colour"));
            // A new connector id each run is fine, as both writes compared come from the same run.
            var addAttributes = new AddAttributesCmdArgs("AddAttributesCmd") { DataConnectorId = new AttributeDataConnectorId(Guid.NewGuid().ToString()) };
            addAttributes.AddAttribute(new AttributeSettingsRecord(Sizes, new[]
            {
                new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.ComponentType.Id, Sizes),
                new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.InstanceType.Id, Sizes),
            }, typeof(string)));
            // Needs at least two component occurrences under the root, one per assignment below.
            ICadComponentOccurrence[] occurrences = product.Product.RootOccurrence.Nodes.OfType<ICadComponentOccurrence>().ToArray();
            var plan = new ProcessPlanningCmdArgs("ProcessPlanningCmd");
            plan.AssignToProcessStep(LinkingText.From("Fit"), occurrences[0], true);
            plan.AssignToProcessStep(LinkingText.From("Fit"), occurrences[1], false);
            var placement = new PlacementInfo(new Matrix4x4(), new Matrix4x4(), new Matrix4x4(), new Matrix4x4());
            plan.SetAdditionalSceneInfo(LinkingText.From("Fit"), new ProcessStepEvaluatedAdditionalSceneInfo(new CameraSettings(), new ICadChildOccurrence[0],
                occurrences.Select(o => new KeyValuePair<ICadComponentOccurrence, PlacementInfo>(o, placement)).ToList(), new KeyValuePair<ICadPartOccurrence, Color4f>[0]));
            var inspection = new InspectionPlanningCmdArgs("InspectionPlanningCmd");
            // The same details are added twice with Guid.Empty as parent, giving two top-level
            // records.
            var details = new InspectionPlanningDetails("Flatness", "A", "0.1", "0.1", "0", "", "", "mm", false, "", "");
            inspection.AddInspectionCharacteristic(Guid.Empty, new InspectionPlanningRecordAssociation[0], details, new CameraSettings());
            inspection.AddInspectionCharacteristic(Guid.Empty, new InspectionPlanningRecordAssociation[0], details, new CameraSettings());
            CadScriptDocument recipe = Recipe(import, addAttributes, plan, inspection);

            // Written without indentation, read, and then both documents written indented, so any
            // whitespace dependence in reading shows as a difference.
            ICadScriptDocument read = CadScriptDocument.BuildFromXmlText(Write(recipe, false), false);

            Assert.Equal(Write(recipe), Write(read));
            // The example recipe, every command of it, on one line.
            string example = File.ReadAllText(Examples.FullPath("pump.cax"));
            // The example is reparsed with DisableFormatting to strip its whitespace; both
            // readings must write the same.
            Assert.Equal(Write(CadScriptDocument.BuildFromXmlText(example, false)),
                Write(CadScriptDocument.BuildFromXmlText(XDocument.Parse(example).ToString(SaveOptions.DisableFormatting), false)));
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(5, true)]
        public void ImageOfAnAnnotationRowIsDrawnOrBlankWhenTheRowKeepsNoLines(int row, bool blank)
        {
            // A frame of two rows, each split by its own divider, drawn the way an importer of
            // placed annotations gives it.
            var lines = new Primitives();
            // One black line-strip group holds every index list added below.
            var strip = new PrimitiveGroup(PrimitiveType.LineStrip, Color4f.Black);
            // Outer frame 0.02 by 0.012 (indices 0-3), a divider at y 0.006 splitting it into two
            // rows (4-5), and one vertical divider per row, at x 0.008 above (6-7) and x 0.012
            // below (8-9).
            float[][] points =
            {
                new[] { 0f, 0f }, new[] { 0.02f, 0f }, new[] { 0.02f, 0.012f }, new[] { 0f, 0.012f },
                new[] { 0f, 0.006f }, new[] { 0.02f, 0.006f }, new[] { 0.008f, 0.006f }, new[] { 0.008f, 0.012f },
                new[] { 0.012f, 0f }, new[] { 0.012f, 0.006f },
            };
            foreach (float[] point in points)
            {
                lines.AddVertex(point[0], point[1], 0);
            }
            // The frame list repeats index 0 at its end, closing the rectangle.
            lines.AddVertexIndexList(strip, new List<int> { 0, 1, 2, 3, 0 });
            lines.AddVertexIndexList(strip, new List<int> { 4, 5 });
            lines.AddVertexIndexList(strip, new List<int> { 6, 7 });
            lines.AddVertexIndexList(strip, new List<int> { 8, 9 });
            product.Gdt.VisualRepresentation = lines;
            // Two rows, matching the one horizontal divider; row 5 lies beyond them.
            product.Gdt.NumberOfLines = 2;
            product.Gdt.QipTextLocation = new Vector3d(0.01, 0.006, 0);

            GdtImage image = new GdtImageGenerator().GenerateImage(new CameraSettings(), 0.005f, new GdtImageAnnotation(product.Gdt, row));

            // A 1 by 1 bitmap is taken as the blank image.
            Assert.Equal(blank, image.Bitmap.Width == 1 && image.Bitmap.Height == 1);
        }

        [Fact]
        public void DependentEntitiesOfCopiesMadeFromEachOtherAreFoundOnce()
        {
            // Each part is copied from the other, so following dependents would loop without a
            // visited check.
            CadScriptDocument recipe = Recipe(CopyPart(product.Bolt, product.Plate), CopyPart(product.Plate, product.Bolt));

            IEnumerable<ICadEntity> dependents = recipe.FindAllDependentEntities(product.Bolt, product.Product);

            // Both sides are sorted, so discovery order does not matter, while a duplicate would
            // still change the count.
            Assert.Equal(new[] { product.Bolt.Id, product.Plate.Id }.OrderBy(i => i), dependents.Select(e => e.Id).OrderBy(i => i));
        }

        private static RestructureProductCmdArgs CopyPart(ICadPart source, ICadPart copy)
        {
            var args = new RestructureProductCmdArgs("RestructureProductCmd")
            {
                RestuctureAction = ERestructureAction.CopyPart,
                CopyPart_SourcePartFP = (IDagEntityFingerprint)source.Fingerprint,
                CopyPart_DestinationPartFP = (IDagEntityFingerprint)copy.Fingerprint,
            };
            // Called once both fingerprints are set, as the inputs and outputs are calculated from
            // the args.
            args.CalculateInputsAndOutputs();
            return args;
        }

        [Fact]
        public void RemovedCharacteristicTakesItsWholeSubtreeWithIt()
        {
            var inspection = new InspectionPlanningCmdArgs("InspectionPlanningCmd");
            var details = new InspectionPlanningDetails("Flatness", "A", "0.1", "0.1", "0", "", "", "mm", false, "", "");
            // Guid.Empty as parent makes a top-level record; the returned id is the parent for the
            // next call.
            Guid parent = inspection.AddInspectionCharacteristic(Guid.Empty, new InspectionPlanningRecordAssociation[0], details, new CameraSettings());
            Guid child = inspection.AddInspectionCharacteristic(parent, new InspectionPlanningRecordAssociation[0], details, new CameraSettings());
            // A grandchild under child, so removal must reach two levels down.
            inspection.AddInspectionCharacteristic(child, new InspectionPlanningRecordAssociation[0], details, new CameraSettings());
            Guid other = inspection.AddInspectionCharacteristic(Guid.Empty, new InspectionPlanningRecordAssociation[0], details, new CameraSettings());

            // Removing the parent must also drop child and grandchild, leaving only the separate
            // top-level record.
            inspection.RemoveCharacteristic(parent);

            Assert.Equal(new[] { other }, inspection.UserDefinedInspectionPlan.Select(r => r.Id));
        }
    }
}
