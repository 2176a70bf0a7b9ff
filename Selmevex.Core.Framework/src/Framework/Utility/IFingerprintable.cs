namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// An object that carries a fingerprint and a primary id, so it can be kept in fingerprinted
    /// collections.
    /// </summary>
    public interface IFingerprintable
    {
        ICoreFingerprint Fingerprint { get; }

        int PrimaryId { get; }
    }
}
