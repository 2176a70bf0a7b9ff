/*
 * Bundles the settings for a templated field: the statement, the autosize and preserve options, a
 * forced grouping type and the items collection value. Each value is stored as given by the
 * constructor, and the private setters are not called anywhere else here, so an instance does not
 * change after construction.
 */
using JetBrains.Annotations;

using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class TemplatedMScriptFieldInfo 
    {
        public TemplatedMScriptFieldInfo(string statement, bool autosizeColumnOption, DynamicObjectTypeId forcedGrouping, [NotNull] string itemsCollectionValue, bool preserveFieldOption)
        {
            Statement = statement;
            AutosizeColumnOption = autosizeColumnOption;
            ForcedGrouping = forcedGrouping;
            ItemsCollectionValue = itemsCollectionValue;
            PreserveFieldOption = preserveFieldOption;
        }

        public string Statement { get; private set; }
        public bool AutosizeColumnOption { get; private set; }
        public DynamicObjectTypeId ForcedGrouping { get; private set; }
        public string ItemsCollectionValue { get; private set; }
        public bool PreserveFieldOption { get; private set; }
    }
}
