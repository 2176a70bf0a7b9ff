namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// Holds a kernel tag; operations that replace a body update the tag in place.
    /// </summary>
    public class KernelId : IKernelId
    {
        public KernelId(int id)
        {
            Id = id;
        }

        public int Id { get; set; }
    }
}
