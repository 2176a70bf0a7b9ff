namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// The tag of an entity in the geometry kernel session.
    /// </summary>
    public interface IKernelId
    {
        int Id { get; }
    }
}
