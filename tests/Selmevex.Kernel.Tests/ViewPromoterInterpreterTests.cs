/*
 * Checks the two forms ViewPromoterInterpreter accepts: a pattern matched against the owner name,
 * and an expression in triple braces over view fields. An empty pattern promotes nothing, and an
 * unsupported field throws at construction.
 */
using System;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Xunit;

namespace Selmevex.Kernel.Tests
{
    public class ViewPromoterInterpreterTests
    {
        [Fact]
        public void PromotesByOwnerRegexOrByExpression()
        {
            // The anchored pattern is tested against the owner name (the second argument), not the
            // view name.
            var regex = new ViewPromoterInterpreter("^Draw");
            Assert.True(regex.ShouldViewBePromoted("Front", "Drawings", "d-1"));
            Assert.False(regex.ShouldViewBePromoted("Front", "Bracket", "b-1"));

            // Both conditions must hold, so only Front under an owner other than Drawings is
            // promoted.
            var expression = new ViewPromoterInterpreter("{{{ view.OwnerName != 'Drawings' && view.Name == 'Front' }}}");
            Assert.True(expression.ShouldViewBePromoted("Front", "Bracket", "b-1"));
            Assert.False(expression.ShouldViewBePromoted("Front", "Drawings", "d-1"));
            Assert.False(expression.ShouldViewBePromoted("Top", "Bracket", "b-1"));

            Assert.False(new ViewPromoterInterpreter("").ShouldViewBePromoted("Front", "Bracket", "b-1"));
            var unsupported = Assert.Throws<Exception>(() => new ViewPromoterInterpreter("{{{ view.Colour == 'red' }}}"));
            Assert.Contains("'Colour' is not supported", unsupported.Message);
        }
    }
}
