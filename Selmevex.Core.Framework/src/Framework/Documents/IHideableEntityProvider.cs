using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Resolves the fingerprints that views and animation frames store for the entities they hide,
    /// show or place.
    /// </summary>
    public interface IHideableEntityProvider
    {
        ICadEntity FindHideableEntityByFingerprint(ICoreFingerprint fingerprint);

        ICadComponentOccurrence FindOccurrenceByFingerprint(ICoreFingerprint fingerprint);
    }
}
