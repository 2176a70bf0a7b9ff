/*
 * Tests ProductSearcher queries on the test product. Token builds a component-type token that
 * finds its attribute by name, and Search puts the token arrays into a QueryExpression, one group
 * per array. It then runs the search over the document and turns each hit into a name. The cases
 * cover the comparison operators, negation, the relationship setting, search text written as a
 * script, groups joined by "any", and a search over a supplied collection when there is no
 * document.
 */
using System;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Xunit;

namespace Selmevex.Core.Tests.Documents
{
    [Collection(ProductCollection.Name)]
    public class ProductSearcherTests
    {
        /// <summary>
        /// xUnit makes a new instance of this class for each test, so each test searches a freshly
        /// opened product.
        /// </summary>
        private readonly TestProduct product = TestProduct.Open();

        private static QueryToken Token(string attributeName, QueryOperator op, string searchText, bool not = false,
            QueryRelationship relationship = QueryRelationship.TheObject)
        {
            // Every token targets the component type, and its attribute id is resolved late from
            // the attribute name.
            DynamicObjectTypeId componentType = StandardDynamicObjectTypes.ComponentType.Id;
            return new QueryToken
            {
                ObjectTypeId = componentType,
                Lbaid = LateBindingAttributeIdResolver.CreateLateBindingAttributeId(componentType, attributeName),
                Operator = op,
                Relationship = relationship,
                Not = not,
                SearchText = searchText,
            };
        }

        /// <summary>
        /// The names of the components (or GD&amp;T and views) whose occurrences the query finds, in
        /// search order.
        /// </summary>
        private string[] Search(params QueryToken[][] groups)
        {
            var query = new QueryExpression();
            foreach (QueryToken[] group in groups)
            {
                // Each inner array becomes one group: AddGroup is called before that group's
                // tokens are added.
                query.AddGroup();
                foreach (QueryToken token in group)
                {
                    query.AddToken(token);
                }
            }

            // A component occurrence is named by its component, and any other hit is cast to a
            // child occurrence (GD&T or view) and named by the entity it references.
            return new ProductSearcher(product.Document).Search(query)
                .Select(e => e is ICadComponentOccurrence o ? o.DagComponent.Name : ((ICadChildOccurrence)e).ReferencedEntity.Name)
                .ToArray();
        }

        [Fact]
        public void FindsComponentsByRegularExpression()
        {
            // Only the Plate's material begins with "Al" and ends with "ium".
            Assert.Equal(new[] { "Plate" }, Search(new[] { Token("Material", QueryOperator.RegularExpression, "^Al.*ium$") }));
        }

        [Fact]
        public void FindsComponentsByScriptEvaluatedForEachObject()
        {
            // Each component's sizes are searched for the first letter of its own material.
            Assert.Equal(new[] { "Plate" },
                Search(new[] { Token("Sizes", QueryOperator.Contains, "{{{component.Material.substring(0, 1)}}}") }));
        }

        /// <summary>
        /// Cases: Equals on "steel" still finds Bolt despite the lower case; Contains "e" with Not
        /// set finds only Plate; an invalid pattern "(" and a script that uses a missing attribute
        /// both find nothing; IsNull on Colour finds both parts; TheObjectsParent finds the
        /// GD&amp;T "Flatness" and the view "Front".
        /// </summary>
        [Theory]
        [InlineData("Material", QueryOperator.Equals, "steel", false, QueryRelationship.TheObject, "Bolt")]
        [InlineData("Material", QueryOperator.Equal, "Steel", false, QueryRelationship.None, "Bolt")]
        [InlineData("Material", QueryOperator.BeginsWith, "ST", false, QueryRelationship.TheObject, "Bolt")]
        [InlineData("Material", QueryOperator.EndsWith, "ium", false, QueryRelationship.TheObject, "Plate")]
        [InlineData("Material", QueryOperator.Contains, "e", true, QueryRelationship.TheObject, "Plate")]
        [InlineData("Material", QueryOperator.RegularExpression, "(", false, QueryRelationship.TheObject, "")]
        [InlineData("Colour", QueryOperator.IsNull, null, false, QueryRelationship.TheObject, "Bolt,Plate")]
        [InlineData("Material", QueryOperator.Equals, "{{{component.Nope.toUpperCase()}}}", false, QueryRelationship.TheObject, "")]
        [InlineData("Material", QueryOperator.Equals, "Aluminium", false, QueryRelationship.TheObjectsParent, "Flatness,Front")]
        public void AppliesOperatorNegationAndRelationship(string attributeName, QueryOperator op, string searchText, bool not,
            QueryRelationship relationship, string expectedNames)
        {
            string[] found = Search(new[] { Token(attributeName, op, searchText, not, relationship) });

            // The names are joined into one string, so a search that finds nothing compares equal
            // to "".
            Assert.Equal(expectedNames, string.Join(",", found));
        }

        [Theory]
        [InlineData(QueryOperator.Equals, "Bolt")]
        [InlineData(QueryOperator.InColumn, "")]
        public void SearchesASuppliedCollectionWithoutADocument(QueryOperator op, string expectedNames)
        {
            QueryToken token = Token("Material", op, "Steel");
            // The column specification names a new attribute id, made from a fresh Guid, with a
            // "Material" column.
            token.ColumnSpecification = new AttributeIdAndColumnName(new DynamicAttributeId(Guid.NewGuid(), "Parts"), "Material");
            var query = new QueryExpression();
            query.AddGroup();
            query.AddToken(token);

            // With no document, the search runs over the collection passed in, here every
            // occurrence except the root.
            string[] found = new ProductSearcher(null).Search(query, product.Product.AllOccurrencesExceptRoot)
                .Select(e => ((ICadComponentOccurrence)e).DagComponent.Name)
                .ToArray();

            // Equals finds Bolt, while InColumn finds nothing in this collection.
            Assert.Equal(expectedNames, string.Join(",", found));
        }

        [Fact]
        public void MatchesWhenAllTokensOfAnyGroupPass()
        {
            // Three groups: Material containing "e" and Sizes containing "M10"; Material beginning
            // with "Al" and Sizes containing "M10"; and Sizes ending in "B".
            string[] found = Search(
                new[] { Token("Material", QueryOperator.Contains, "e"), Token("Sizes", QueryOperator.Contains, "M10") },
                new[] { Token("Material", QueryOperator.BeginsWith, "Al"), Token("Sizes", QueryOperator.Contains, "M10") },
                new[] { Token("Sizes", QueryOperator.EndsWith, "B") });

            // A component is found when every token of at least one group passes, and the results
            // come back as Bolt then Plate.
            Assert.Equal(new[] { "Bolt", "Plate" }, found);
        }
    }
}
