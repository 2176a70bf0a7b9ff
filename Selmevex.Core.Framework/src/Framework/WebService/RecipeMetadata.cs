using System;

namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// A deployed recipe as the recipe list shows it: its id and name.
    /// </summary>
    public class RecipeMetadata
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
