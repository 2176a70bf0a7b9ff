using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// A request to run a deployed recipe: its name, the values to replace in it, and the run's id
    /// (empty for a new one), metadata and priority. ContentId and ComponentId, when both given,
    /// are handed to every export of the recipe.
    /// </summary>
    public class RunRecipeServiceInputParameters
    {
        public string RecipeName { get; set; }

        public List<RecipeSetting> RecipeUpdates { get; set; }

        public Guid RunId { get; set; }

        public string RunMetaData { get; set; }

        public string RunPriority { get; set; }

        public string ContentId { get; set; }

        public string ComponentId { get; set; }
    }
}
