namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// How well a fingerprint lookup matched. Several names share a value because the lookups
    /// and the commands that report on them were written with different vocabularies: the
    /// exact codes are all zero, a match on signature alone is a name mismatch, a match on name
    /// alone is a geometry mismatch, and a matched instance whose component matched only
    /// partially is an instanced-component mismatch. Errors are negative.
    /// </summary>
    public enum EFingerprintMatchCodes
    {
        FINGERPRINT_MATCH_EXACTLY = 0,
        Success = FINGERPRINT_MATCH_EXACTLY,
        NoError = FINGERPRINT_MATCH_EXACTLY,
        ExactMatch = FINGERPRINT_MATCH_EXACTLY,

        FINGERPRINT_NAME_MISMATCH = 1,
        WildcardName = FINGERPRINT_NAME_MISMATCH,
        PartialMatch = FINGERPRINT_NAME_MISMATCH,

        FINGERPRINT_SUBTREE_GEOMETRIC_SIGNATURE_MISMATCH = 2,
        WildcardGeometry = FINGERPRINT_SUBTREE_GEOMETRIC_SIGNATURE_MISMATCH,
        NameMatch = FINGERPRINT_SUBTREE_GEOMETRIC_SIGNATURE_MISMATCH,
        GeometryMismatch = FINGERPRINT_SUBTREE_GEOMETRIC_SIGNATURE_MISMATCH,

        FINGERPRINT_INSTANCED_COMPONENT_MISMATCH = 3,
        EntityMatch = FINGERPRINT_INSTANCED_COMPONENT_MISMATCH,

        ErrorNotFound = -1,
        NoMatch = ErrorNotFound,

        ErrorAmbiguous = -2,

        ErrorHashesDoNotMatch = -3
    }
}
