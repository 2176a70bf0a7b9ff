namespace Selmevex.Core.Framework.Kernel
{
    /// <summary>
    /// An edge of a kernel part, as listed by <see cref="IKernelPart.GetKernelEdges"/>.
    /// </summary>
    public interface IKernelEdge
    {
        int EdgeId { get; }

        int EdgePersistentId { get; }

        /// <summary>The edge's entity id in the transmit file; -1 when unknown.</summary>
        int EdgeXTEntityId { get; }
    }
}
