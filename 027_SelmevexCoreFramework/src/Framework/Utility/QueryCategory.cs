namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// What a recipe query is for. Stored in recipe files by name.
    /// </summary>
    public enum QueryCategory
    {
        Content,
        Camera,
        Recipe,
        RecipeQuery,
        UserQuery,
        View,
        ViewQuery
    }
}
