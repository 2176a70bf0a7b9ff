namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// A part or an assembly of the kernel session: something that can be saved as a root.
    /// </summary>
    public interface IKernelComponent
    {
        int Id { get; }

        string GetName();

        void SetName(string name);
    }
}
