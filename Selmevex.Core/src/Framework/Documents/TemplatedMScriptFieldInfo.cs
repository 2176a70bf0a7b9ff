/*
 * Immutable record of five values handed in together through the constructor: a statement string,
 * two option flags, a DynamicObjectTypeId and an items-collection string. It has no behaviour of
 * its own and performs no checks, so null or empty values pass through unchanged.
 */
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Documents
{
    public class TemplatedMScriptFieldInfo
    {
        public TemplatedMScriptFieldInfo(string statement, bool autosizeColumnOption,
            DynamicObjectTypeId forcedGrouping, string itemsCollectionValue, bool preserveFieldOption)
        {
            Statement = statement;
            AutosizeColumnOption = autosizeColumnOption;
            ForcedGrouping = forcedGrouping;
            ItemsCollectionValue = itemsCollectionValue;
            PreserveFieldOption = preserveFieldOption;
        }

        public string Statement { get; }
        public bool AutosizeColumnOption { get; }
        public DynamicObjectTypeId ForcedGrouping { get; }
        public string ItemsCollectionValue { get; }
        public bool PreserveFieldOption { get; }
    }
}
