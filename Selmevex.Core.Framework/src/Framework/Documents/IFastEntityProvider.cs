namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Looks entities up by their id without a search.
    /// </summary>
    public interface IFastEntityProvider
    {
        ICadEntity EntityById(int id);
    }
}
