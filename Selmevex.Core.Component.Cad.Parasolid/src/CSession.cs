namespace Selmevex.Core.Framework.Metadata
{
    /// <summary>
    /// The native session object: whether it started the kernel session and whether its frustrum
    /// (file callbacks) is open.
    /// </summary>
    public struct CSession
    {
        public int Started;
        public int FrustrumOpen;
    }
}
