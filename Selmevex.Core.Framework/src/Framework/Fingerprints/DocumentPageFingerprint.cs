/*
 * Identifies one page of an attached document by the importing action, the document's import index
 * and the page number. Equality, hashing and ordering use all three values in that order. The keys
 * "action", "index" and "page" are written and read back the same way, and an absent key reads as
 * -1, 0 and 0.
 */
using System;

namespace Selmevex.Core.Framework.Fingerprints
{
    /// <summary>
    /// The fingerprint of one page of an attached document: the document's action and import
    /// index, and the page number.
    /// </summary>
    [Serializable]
    public class DocumentPageFingerprint : CoreFingerprint
    {
        internal const string KindName = "page";

        public DocumentPageFingerprint(int actionId, int importIndex, int pageNumber)
        {
            ActionId = actionId;
            ImportIndex = importIndex;
            PageNumber = pageNumber;
        }

        internal DocumentPageFingerprint(FingerprintFields fields)
            : this(fields.GetInt("action", -1), fields.GetInt("index", 0), fields.GetInt("page", 0))
        {
        }

        protected override string Kind => KindName;

        public int ActionId { get; }

        public int ImportIndex { get; }

        public int PageNumber { get; }

        internal override void WriteFields(FingerprintFields fields)
        {
            fields.Add("action", ActionId);
            fields.Add("index", ImportIndex);
            fields.Add("page", PageNumber);
        }

        protected override bool EqualsSameKind(CoreFingerprint other)
        {
            DocumentPageFingerprint page = (DocumentPageFingerprint)other;
            return ActionId == page.ActionId && ImportIndex == page.ImportIndex && PageNumber == page.PageNumber;
        }

        protected override int GetSameKindHashCode()
        {
            // Folds the three values in turn; action 1, index 0, page 3 gives (397 ^ 0) * 397 =
            // 157609, then 157609 ^ 3 = 157610.
            return (((ActionId * 397) ^ ImportIndex) * 397) ^ PageNumber;
        }

        protected override int CompareSameKind(CoreFingerprint other, bool withTolerance)
        {
            DocumentPageFingerprint page = (DocumentPageFingerprint)other;
            // Sorts by document first and page number last, so all pages of one document come
            // together in page order.
            int result = ActionId.CompareTo(page.ActionId);
            if (result == 0)
            {
                result = ImportIndex.CompareTo(page.ImportIndex);
            }
            return result != 0 ? result : PageNumber.CompareTo(page.PageNumber);
        }
    }
}
