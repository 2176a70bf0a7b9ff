namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Any document a format can retrieve or store: a CAD document, a project file, a recipe.
    /// </summary>
    public interface IDocument
    {
    }
}
