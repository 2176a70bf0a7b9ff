/*
 * Filter command that, when run, sets the assembly tree's visibility filter to
 * SimpleTreeFilters.ExcludeHidden; TreeSifter supplies its enabling and execution.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class HideHiddenEntitiesCommand : TreeSifter
    {
        public override string CommandName => "HideHiddenEntities";

        public HideHiddenEntitiesCommand() : base ("Hide Hidden Entities", "Remove hidden entities from the tree view.", SimpleTreeFilters.ExcludeHidden)
        {
        }
    }
}
