namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Identifies an entity of a CAD document in a way that survives re-import: by names,
    /// geometric signatures and paths rather than by document ids alone. Fingerprints order
    /// themselves for sorted lookups, strictly or within geometric tolerance, and have a text
    /// form that can be read back.
    /// </summary>
    public interface ICoreFingerprint
    {
        /// <summary>
        /// True for the fingerprints of the root assembly and the root occurrence.
        /// </summary>
        bool IsRoot { get; }

        /// <summary>
        /// True when the fingerprint names a balloon annotation.
        /// </summary>
        bool IsBalloon { get; }

        /// <summary>
        /// Strict ordering: negative, zero or positive.
        /// </summary>
        int CompareWith(ICoreFingerprint other);

        /// <summary>
        /// Ordering that returns zero for fingerprints that may match within geometric tolerance.
        /// </summary>
        int CompareWithTolerance(ICoreFingerprint other);

        /// <summary>
        /// True when every field, ids included, is the same; stricter than Equals.
        /// </summary>
        bool FullEquals(ICoreFingerprint other);

        /// <summary>
        /// The name of the entity the fingerprint refers to, for messages.
        /// </summary>
        string GetTargetName();

        /// <summary>
        /// The text form, with nested fingerprints written as keys of the given catalog.
        /// </summary>
        string ToString(IFingerprintCatalog catalog);
    }
}
