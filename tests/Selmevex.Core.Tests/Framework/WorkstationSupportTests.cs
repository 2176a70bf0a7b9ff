/*
 * Round-trips a SetAttributesData through XmlWriter and XmlReader and checks which values keep an
 * original. It also checks that AddProblem on a succeeded output records a problem without failing
 * it, and how MultiFilenameHelpers encodes browsed names with a leading bar.
 */
using System.Linq;
using System.Text;
using System.Xml;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Core.Tests.Framework
{
    /// <summary>
    /// Rules of the framework members the workstation's commands rest on: the original values a
    /// change-attributes step keeps, refresh problems found outside a command, and the file name
    /// text a browse stores.
    /// </summary>
    public class WorkstationSupportTests
    {
        private static readonly DynamicAttributeId Material = DynamicAttributeId.CreateImportedId("Material");
        private static readonly DynamicAttributeId Finish = DynamicAttributeId.CreateImportedId("Finish");

        [Fact]
        public void ChangeAttributesStepKeepsTheOriginalValueThroughItsXml()
        {
            var data = new SetAttributesData();
            // The fourth argument is the original value, kept beside the new one. Finish is given
            // none, so after the round trip it reports no original.
            data.AddOrUpdateAttributeValue(new ModifiedAttributeValue(Material, typeof(string), "Titanium", "Steel"));
            data.AddOrUpdateAttributeValue(new ModifiedAttributeValue(Finish, typeof(string), "Matte"));

            var text = new StringBuilder();
            // Disposing the writer before reading flushes all of the XML into the StringBuilder.
            // Reading inside the using block could see an incomplete document.
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                data.WriteXml(writer);
            }
            var read = new SetAttributesData();
            using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(text.ToString())))
            {
                read.ReadXml(reader);
            }

            ModifiedAttributeValue material = read.GetAttributeValue(Material);
            Assert.Equal("Titanium", material.AttributeValue);
            Assert.True(material.HasOriginalAttributeValue);
            Assert.Equal("Steel", material.GetOriginalAttributeValue());
            Assert.False(read.GetAttributeValue(Finish).HasOriginalAttributeValue);
        }

        [Fact]
        public void ProblemFoundOutsideACommandIsARepairableWarningThatKeepsSuccess()
        {
            // The assertions show that AddProblem keeps the output successful. It records one
            // PROBLEM_ERROR entry tied to the step's ActionId and the target name.
            var output = CoreScriptOutputArgs.SucceededArgs;
            var args = new ImportCmdArgs("ImportCmd");

            output.AddProblem("Entity with duplicate action", args, "Face 7");

            Assert.True(output.Success);
            CommandArgumentProblems problem = output.Errors.Single().ProblemArguments.Single();
            Assert.Equal(args.ActionId, problem.ArgumentId);
            Assert.Equal("Face 7", problem.TargetName);
            Assert.Equal(ECommandErrorClassification.PROBLEM_ERROR, problem.ErrorCode);
        }

        [Fact]
        public void BrowsedFileNamesAreStoredAsAListOnlyWhenMoreThanOneOrAlreadyAList()
        {
            var args = new ImportCmdArgs("ImportCmd");

            // Two quoted names give a bar-led list. A single name stays a list of one when the
            // previous value already started with a bar, and otherwise it is stored as plain text.
            Assert.Equal("|/data/a.cgx|/data/b.cgx",
                MultiFilenameHelpers.EncodeMultipleFilenamesFromUserText(args, "\"/data/a.cgx\" \"/data/b.cgx\"", "/data/old.cgx"));
            Assert.Equal("|/data/a.cgx",
                MultiFilenameHelpers.EncodeMultipleFilenamesFromUserText(args, "/data/a.cgx", "|/data/old.cgx|/data/older.cgx"));
            Assert.Equal("/data/a.cgx",
                MultiFilenameHelpers.EncodeMultipleFilenamesFromUserText(args, "/data/a.cgx", "/data/old.cgx"));
        }
    }
}
