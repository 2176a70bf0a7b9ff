namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Maps fingerprints to short catalog keys while a document or recipe is written, and keys
    /// back to fingerprints while it is read.
    /// </summary>
    public interface IFingerprintCatalog
    {
        /// <summary>
        /// True during a pass that only collects fingerprints and writes nothing that is kept.
        /// </summary>
        bool IsFingerprintOnlyPass { get; set; }

        /// <summary>
        /// Adds the fingerprint if it is new and returns its key.
        /// </summary>
        string AddToOrUpdateCatalog(ICoreFingerprint fingerprint);

        /// <summary>
        /// Returns the fingerprint for a key, or parses an inline fingerprint text.
        /// </summary>
        ICoreFingerprint GetFingerprint(string catalogIndex);
    }
}
