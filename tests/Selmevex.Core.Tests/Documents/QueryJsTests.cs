/*
 * Runs QueryJs statements from {{{ }}} values against a fresh test product. Each test parses
 * through QueryJsOptimizer and QueryJsParser, then interprets with QueryJsInterpreter, using one
 * occurrence as the object context and string as the only allowed return type. Cases cover
 * attribute access, string and array methods, JavaScript precedence and coercion, error positions,
 * and attributes that no longer exist. The class joins the product collection because
 * TestProduct.Open clears process-wide object types and replaces the factory's document.
 */
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Xunit;

namespace Selmevex.Core.Tests.Documents
{
    [Collection(ProductCollection.Name)]
    public class QueryJsTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own product, and
        /// attributes added or deleted in one test do not carry into the next.
        /// </summary>
        private readonly TestProduct product = TestProduct.Open();

        /// <summary>
        /// Parses through the optimizer, the way recipe commands prepare {{{ }}} values.
        /// </summary>
        private QueryJsAstNode Parse(string statement)
        {
            ICadProduct cadProduct = product.Product;
            var optimizer = new QueryJsOptimizer(StandardDynamicObjectTypes.GetAttributeIdByAttributeName,
                QueryJsHelpers.GetAttributeValue, cadProduct.GetTopLevelObject,
                cadProduct.GetDynamicObjectCollectionForEditingSession, QueryJsHelpers.GetAttributeNames, null);
            return new QueryJsParser(optimizer).Parse(statement);
        }

        /// <summary>
        /// Interprets to a string with the occurrence of the instance as the object context.
        /// </summary>
        private object Interpret(QueryJsAstNode statement, ICadInstance instance)
        {
            ICadProduct cadProduct = product.Product;
            var interpreter = new QueryJsInterpreter(StandardDynamicObjectTypes.GetAttributeIdByAttributeName,
                QueryJsHelpers.GetAttributeValue, null, cadProduct.GetTopLevelObject,
                cadProduct.GetDynamicObjectCollectionForEditingSession, QueryJsHelpers.GetAttributeNames, null);
            interpreter.SetAllowedReturnTypes(typeof(string));
            // Single throws unless exactly one occurrence uses the instance, and the test product
            // places each part once.
            interpreter.ObjectContext = cadProduct.Occurrences.Single(o => o.Instance == instance);
            return interpreter.Interpret(statement);
        }

        [Fact]
        public void EvaluatesAttributeStringAndArrayFunctionsForEachOccurrence()
        {
            QueryJsAstNode statement = Parse(
                "{{{component[\"Material\"].toUpperCase() + \": \" + component.Sizes.split(\",\").map(s => s.trim()).reverse().join(\"|\")}}}");

            // component is the context occurrence's part. For the bolt, Steel upper-cased gives
            // STEEL, and "M8,M10" split, trimmed and reversed gives M10|M8.
            Assert.Equal("STEEL: M10|M8", Interpret(statement, product.BoltInstance));
            Assert.Equal("ALUMINIUM: B|A", Interpret(statement, product.PlateInstance));
        }

        [Fact]
        public void SyntaxErrorIsMarkedWhereItWasFound()
        {
            const string statement = "{{{component.Material component.Sizes}}}";

            var error = Assert.Throws<QueryJsException>(() => Parse(statement));

            // The marker is placed at the error's SourceIndex, which falls between the two
            // adjacent expressions that have no operator joining them.
            Assert.Equal("{{{component.Material      HERE -->     component.Sizes}}}",
                QueryJsParser.FormatErrorAtSourceIndex(statement, error.SourceIndex));
        }

        /// <summary>
        /// The expected indexes count characters from just after the opening {{{. In
        /// {{{component.Nope.trim()}}}, index 15 is where trim starts, called on the undefined
        /// Nope. In {{{component.1st}}}, index 10 is the 1st member. A statement without {{{ }}}
        /// fails at 0.
        /// </summary>
        [Theory]
        [InlineData("component.Material", 0)]
        [InlineData("{{{\"Steel}}}", 1)]
        [InlineData("{{{\"St\\eel\"}}}", 4)]
        [InlineData("{{{component.1st}}}", 10)]
        [InlineData("{{{[1].map((a, b, c, d) => a)}}}", 4)]
        [InlineData("{{{component.Sizes.split(\",\").join()}}}", 31)]
        [InlineData("{{{component.Sizes.length.toUpperCase()}}}", 23)]
        [InlineData("{{{component.Nope.trim()}}}", 15)]
        public void BadStatementRaisesQueryJsExceptionAtItsPosition(string statement, int sourceIndex)
        {
            var error = Assert.Throws<QueryJsException>(() => Interpret(Parse(statement), product.BoltInstance));

            Assert.Equal(sourceIndex, error.SourceIndex);
        }

        /// <summary>
        /// Count 3 adds as a number to give 4, and the double 0.1 plus 0.2 gives the binary double
        /// sum 0.30000000000000004. The float 2.5 is expected to enter as text, so + concatenates
        /// it to "2.51".
        /// </summary>
        [Theory]
        [InlineData("Count", 3, "{{{component.Count + 1}}}", "4")]
        [InlineData("Checked", true, "{{{component.Checked ? \"yes\" : \"no\"}}}", "yes")]
        [InlineData("Weight", 2.5f, "{{{component.Weight + 1}}}", "2.51")]
        [InlineData("Ratio", 0.1, "{{{component.Ratio + 0.2}}}", "0.30000000000000004")]
        public void AttributeValuesEnterScriptsAsJavaScriptValues(string name, object value, string statement, string expected)
        {
            TestProduct.AddAttribute(product.Bolt, name, value);

            Assert.Equal(expected, Interpret(Parse(statement), product.BoltInstance));
        }

        /// <summary>
        /// Nested ternaries group to the right, so Material == "Steel" picks S. substring(0, 3 - 1)
        /// takes the first two characters, St. 2 * -3 + 10 is -6 + 10, giving 4.
        /// </summary>
        [Theory]
        [InlineData("{{{component.Material == \"Steel\" ? \"S\" : component.Sizes ? \"Z\" : \"O\"}}}", "S")]
        [InlineData("{{{\"x\" + component.Material.substring(0, 3 - 1)}}}", "xSt")]
        [InlineData("{{{2 * -3 + 10}}}", "4")]
        public void OperatorsParseWithJavaScriptPrecedence(string statement, string expected)
        {
            Assert.Equal(expected, Interpret(Parse(statement), product.BoltInstance));
        }

        [Fact]
        public void LooseInequalityNumericTextAndSortComparatorFollowJavaScript()
        {
            // Loose != treats 1 and "1" as equal, giving false. "-3" * 2 converts the text to the
            // number -6. The comparator a - b sorts the numbers in ascending order.
            QueryJsAstNode statement = Parse("{{{(1 != \"1\") + \",\" + (\"-3\" * 2) + \",\" + [0.3, 0.1, 0.2].sort((a, b) => a - b).join(\" \")}}}");

            Assert.Equal("false,-6,0.1 0.2 0.3", Interpret(statement, product.BoltInstance));
        }

        [Fact]
        public void DeletedAttributeIsUndefined()
        {
            // Deleting the imported Material attribute leaves component.Material undefined, and
            // that value reaches the string result as the text undefined.
            product.Bolt.DeleteAttribute(DynamicAttributeId.CreateImportedId("Material"));

            Assert.Equal("undefined", Interpret(Parse("{{{component.Material}}}"), product.BoltInstance));
        }
    }
}
