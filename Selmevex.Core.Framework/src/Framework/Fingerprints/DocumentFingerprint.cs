/*
 * Identifies an attached document only by the action that imported it and its position among that
 * action's imports, with no name or geometry involved. WriteFields and the fields constructor use
 * the same keys, "action" and "index", so a fingerprint written to text and read back keeps its
 * values; an absent key reads as -1 for the action and 0 for the index.
 */
using System;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of an attached document: the importing action and the document's position
    /// among the documents that action imported.
    /// </summary>
    [Serializable]
    public class DocumentFingerprint : CoreFingerprint
    {
        internal const string KindName = "document";

        public DocumentFingerprint(int actionId, int importIndex)
        {
            ActionId = actionId;
            ImportIndex = importIndex;
        }

        internal DocumentFingerprint(FingerprintFields fields)
            : this(fields.GetInt("action", -1), fields.GetInt("index", 0))
        {
        }

        protected override string Kind => KindName;

        public int ActionId { get; }

        public int ImportIndex { get; }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("action", ActionId);
            fields.Add("index", ImportIndex);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            DocumentFingerprint document = (DocumentFingerprint)other;
            return ActionId == document.ActionId && ImportIndex == document.ImportIndex;
        }

        protected override int GetSameKindHashCode()
        {
            // Mixes both values; action 2 with index 1 gives 794 ^ 1 = 795, and equal fingerprints
            // always get equal hashes because they have equal parts.
            return (ActionId * 397) ^ ImportIndex;
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            DocumentFingerprint document = (DocumentFingerprint)other;
            // Orders by action first, so the documents of one import sit together, then by their
            // import index.
            int result = ActionId.CompareTo(document.ActionId);
            return result != 0 ? result : ImportIndex.CompareTo(document.ImportIndex);
        }
    }
}
