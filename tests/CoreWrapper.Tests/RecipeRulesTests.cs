/*
 * Checks two things recipe runs depend on, plus a round trip through a recipe file. Option values
 * read from XML come back typed by their one-letter type code. A recipe of two query actions, run
 * twice against a small product, keeps selecting by the material each part was imported with, even
 * after the first run has overwritten it. A process plan table written to a recipe file and opened
 * again yields equal row texts. AddInstance builds the parts the Query helper later matches, and
 * the document must be handed to CoreToolkitFactory before the recipe runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Core.CoreWrapper.Tests
{
    /// <summary>
    /// Rules that recipe runs rest on: option types as recipes write them, and query actions that
    /// select by the values a product had on import.
    /// </summary>
    [Collection(RecipeCollection.Name)]
    public class RecipeRulesTests
    {
        /// <summary>
        /// Attribute id under which AddInstance stores the imported material; after the runs it is
        /// read back as both the current and the original value.
        /// </summary>
        private static readonly DynamicAttributeId MaterialId = new DynamicAttributeId(DynamicAttributeId.ImportedAttributeIdBase, "Material", true);

        [Fact]
        public void ReadsRecipeOptionsWithTheTypeCodesRecipesUse()
        {
            const string options = @"<Options>
  <Option Key=""Scope"" Type=""S"">All</Option>
  <Option Key=""FitViews"" Type=""B"">True</Option>
  <Option Key=""AngleTolerance"" Type=""F"">0.5</Option>
  <Option Key=""Fps"" Type=""I"">30</Option>
  <Option Key=""Background"" Type=""C"">10, 20, 30</Option>
</Options>";
            var commandOptions = new CommandOptions();
            using (XmlReader reader = XmlReader.Create(new StringReader(options)))
            {
                // ReadXml is handed a reader already placed on the Options element, so the reader
                // first has to skip the XML declaration and any whitespace.
                reader.MoveToContent();
                commandOptions.ReadXml(reader, new Version(4, 5));
            }

            Assert.Equal("All", commandOptions.Get("Scope"));
            Assert.Equal(true, commandOptions.Get("FitViews"));
            Assert.Equal(0.5f, commandOptions.Get("AngleTolerance"));
            Assert.Equal(30, commandOptions.Get("Fps"));
            Assert.Equal(Color.FromArgb(10, 20, 30), commandOptions.Get("Background"));
        }

        [Fact]
        public void QueryActionsSelectByImportedValuesAndErasingDeletesTheInstance()
        {
            var document = new CadDocument();
            ICadProduct product = document.GetProduct();
            ICadAssembly root = document.CreateRootAssembly();
            ICadInstance bolt = AddInstance(document, root, "Bolt", "Steel");
            ICadInstance washer = AddInstance(document, root, "Washer", "Rubber");
            // Rebuilt after both instances are attached to the root, so the occurrence tree holds
            // them before any query runs.
            product.RebuildOccurrenceTree();
            // The recipe's commands work on the factory's process-wide document, which is why this
            // class sits in the serial collection.
            CoreToolkitFactory.Instance.SetCadDocument(document);

            var commandSet = new CoreCommandSet();
            var recipe = new CadScriptDocument();
            var change = (ChangeAttributesCommandArgs)commandSet.GetNewCommandInstance("ChangeAttributesCmd").CreateCommandArgs();
            change.ApplicableObjectTypeId = StandardDynamicObjectTypes.ComponentType.Id;
            // Action of the Steel query: sets Material to Titanium on the components it matched.
            change.AddOrUpdateAttributeValue(new ModifiedAttributeValue(MaterialId, typeof(string), "Titanium"));
            recipe.AddCommandArg(Query(commandSet, "Steel", change));
            var erase = (DeleteCmdArgs)commandSet.GetNewCommandInstance("DeleteCmd").CreateCommandArgs();
            // The Rubber query's action erases its matches rather than using another deletion
            // mode.
            erase.DeleteAction = EPartDeletionMode.Erase;
            recipe.AddCommandArg(Query(commandSet, "Rubber", erase));

            // A second run still finds the bolt by its imported material, though the first run changed it.
            Assert.True(recipe.ExecuteScript(new ProgressTracker(), recipe).Success);
            Assert.True(recipe.ExecuteScript(new ProgressTracker(), recipe).Success);

            // After two runs the bolt holds the new value, its original imported value is still
            // Steel, and only the washer is deleted.
            Assert.Equal("Titanium", bolt.ReferencedEntity.GetAttributeValue(MaterialId));
            Assert.Equal("Steel", bolt.ReferencedEntity.GetOriginalAttributeValue(MaterialId));
            Assert.True(washer.IsDeleted);
            Assert.False(bolt.IsDeleted);
        }

        [Fact]
        public void ProcessPlanTableKeepsItsStepTextsThroughTheRecipe()
        {
            var commandSet = new CoreCommandSet();
            var plan = (ProcessPlanningCmdArgs)commandSet.GetNewCommandInstance("ProcessPlanningCmd").CreateCommandArgs();
            // Description made of plain text followed by a hyperlink, so the equality check after
            // reading also shows the link survived the file round trip.
            var linked = new LinkingText("Torque as in ");
            linked.Add(new Hyperlink("http://127.0.0.1/spec", "the spec", ""));
            plan.UserDefinedProcessPlan.Rows.Add(new LinkingText("Mount plate"), 1, linked);
            var recipe = new CadScriptDocument();
            recipe.AddCommandArg(plan);
            // Unique file name in the temp folder; the finally block deletes it even when an
            // assert fails.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cax");
            try
            {
                using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true }))
                {
                    // The recipe is written inside a CaxFileFormat root element, the shape
                    // OpenRecipeFile reads back.
                    writer.WriteStartElement("CaxFileFormat");
                    recipe.WriteXml(writer);
                    writer.WriteEndElement();
                }
                ICadScriptDocument read = CadScriptDocument.OpenRecipeFile(file, false, out string error, new ProgressTracker());
                // On failure the message carries both the reported error and the written file, for
                // diagnosis.
                Assert.True(read != null, error + File.ReadAllText(file));

                // The command is looked up by the action id it had before writing, so that id must
                // survive the round trip.
                var table = ((ProcessPlanningCmdArgs)read.GetCommandArgByActionId(plan.ActionId)).UserDefinedProcessPlan;
                Assert.Equal(new LinkingText("Mount plate"), table.Rows[0]["Step"]);
                Assert.Equal(linked, table.Rows[0]["Description"]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Builds a query named after the material with a single token: components whose Material
        /// attribute, resolved late by name on the component type, equals the given text. The given
        /// action is attached to the query.
        /// </summary>
        private static IQueryCmdArgs Query(CoreCommandSet commandSet, string material, ICadCommandArgs action)
        {
            var query = (QueryCmdArgs)commandSet.GetNewCommandInstance("QueryCmd").CreateCommandArgs();
            query.Name = material;
            DynamicObjectTypeId componentType = StandardDynamicObjectTypes.ComponentType.Id;
            query.Query.AddToken(new QueryToken
            {
                ObjectTypeId = componentType,
                Lbaid = LateBindingAttributeIdResolver.CreateLateBindingAttributeId(componentType, "Material"),
                Operator = QueryOperator.Equals,
                Relationship = QueryRelationship.TheObject,
                SearchText = material,
            });
            query.AddAction(action);
            return query;
        }

        private static ICadInstance AddInstance(CadDocument document, ICadAssembly root, string name, string material)
        {
            // Creates a part whose Material is recorded as an imported value, then closes the
            // import. An instance referencing the part is then added under the root. Part and
            // instance both carry action id 1.
            ICadPart part = document.CreateCadPart();
            part.Name = part.PublishedName = name;
            part.ActionId = 1;
            ((CadDocEntity)part).AddImportedAttributeValue("Material", material);
            part.FinishAttributeImport(1, new List<string>(), false);

            ICadInstance instance = document.GetProduct().CreateCadInstance();
            instance.SetTransform(new Matrix4x4());
            instance.Name = instance.PublishedName = name + ".1";
            instance.ReferencedEntity = part;
            instance.ActionId = 1;
            root.AddInstance(instance);
            return instance;
        }
    }
}
