/*
 * Filter command that, when run, sets the assembly tree's visibility filter to
 * SimpleTreeFilters.ExcludeDeleted; TreeSifter supplies its enabling and execution.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class HideDeletedEntitiesCommand : TreeSifter
    {
        public override string CommandName => "HideDeletedEntities";

        public HideDeletedEntitiesCommand() : base("Hide Deleted Entities", "Remove deleted entities from the tree view.", SimpleTreeFilters.ExcludeDeleted)
        {
        }
    }
}
