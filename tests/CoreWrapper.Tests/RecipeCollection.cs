using Xunit;

namespace Selmevex.Core.CoreWrapper.Tests
{
    /// <summary>
    /// Recipe runs share the process-wide factory, object types and trace listeners, so they run
    /// one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class RecipeCollection
    {
        public const string Name = "Recipe";
    }
}
