/*
 * Removes every assembly occurrence from the shared selection list and is enabled only while at
 * least one is selected. The Selection setter moves the SelectionChanged subscription to the new
 * list and re-checks CanExecute, so enablement follows each change to the selection.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class DeselectAssembliesCommand : CoreCommand
    {
        private IBasicSelection selection;

        public override string CommandName => "DeselectAssemblies";

        public DeselectAssembliesCommand()
            : base("Deselect Assemblies", "Removes assemlies from the selection.")
        {

        }

        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection
        {
            set
            {
                // Reassigning the same instance returns early, so the handler is not subscribed a
                // second time.
                if (selection == value)
                {
                    return;
                }
                if (selection != null)
                {
                    selection.SelectionChanged -= selectionChanged;
                }
                selection = value;
                if (selection != null)
                {
                    selection.SelectionChanged += selectionChanged;
                }

                evaluateCanExecute();
            }
        }

        private void evaluateCanExecute()
        {
            // A null selection disables the command.
            CanExecute = selection != null && selection.IsAnyAssemblyOccurrenceSelected;
        }

        private void selectionChanged(object sender, SelectionChangedEventArgs<ISelectedItem> e)
        {
            evaluateCanExecute();
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Relies on Selection having been set, which CanExecute ensures for the enabled case.
            selection.RemoveItemsWithEntityType(EntityType.AssemblyOccurrence);
        }
    }
}
