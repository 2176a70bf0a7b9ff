/*
 * Clears the selection object supplied through the Selection parameter. The command becomes
 * executable once a non-null selection is set.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    // NOTE: This is a WPF-Specific Command.
    public class ClearSelectionCommand : RenderPropertyListener
    {
        IBasicSelection selection;

        public ClearSelectionCommand()
            : base(new[] {"SelectionLock"}, "Clear Selection", "Clears All Selected Items")
        {
        }

        public override string CommandName
        {
            get { return "ClearSelection"; }
        }

        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection
        {
            set
            {
                selection = value;
                CanExecute = selection != null;
            }
        }

        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            selection.Clear();
        }

        /// <summary>
        /// With this override left empty, CanExecute changes only in the Selection setter.
        /// </summary>
        protected override void EvaluateCanExecute()
        {
            // The base class would block execution in certain situations; this command stays available.
        }
    }
}
