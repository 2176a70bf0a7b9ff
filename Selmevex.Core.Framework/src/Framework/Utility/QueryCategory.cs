namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// What a recipe query is for: a content (recipe) query, whose actions change the product, or a
    /// camera (view) query, whose finds the views show. Stored in recipe files by name; the other
    /// names are the ones the query lists and commands use for the same two kinds, and read back
    /// alike.
    /// </summary>
    public enum QueryCategory
    {
        Content,
        Camera,
        Recipe = Content,
        RecipeQuery = Content,
        View = Camera,
        UserQuery = Camera,
        ViewQuery = Camera
    }
}
