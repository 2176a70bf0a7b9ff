/*
 * Tree command that passes a null filter, so running it sets the tree's visibility filter to null;
 * TreeSifter enables it only while some other filter is set.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ShowAllEntitiesCommand : TreeSifter
    {
        public override string CommandName => "ShowAllEntities";

        public ShowAllEntitiesCommand() : base("Show All Entities", "Show all entities in the tree view.", null)
        {
        }
    }
}
