
/*
 * Inverts which occurrences are selected. It wraps the injected selection, the current CAD product
 * and the recipe in a RichSelection. The command is always enabled and does nothing when there is
 * no product or no selection.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Documents.Script;
    using Selmevex.Core.Framework.Factory;
    using Selmevex.Core.Framework.Logging.Documents;
    using Selmevex.Core.Framework.Utility;

    public class InvertSelectionCommand : CoreCommand
    {
        private IBasicSelection selection;
        /// <summary>
        /// Re-fetches the CAD document from the toolkit factory on every access, yielding null when
        /// no document is loaded.
        /// </summary>
        private ICadProduct CadProduct { get { ICadDocument cadDoc = CoreToolkitFactory.Instance.GetCadDocument(); return cadDoc != null ? cadDoc.GetProduct() : null; } }
        private ICadScriptDocument recipe;

        public override string CommandName
        {
            get { return "InvertSelection"; }
        }

        #region Constructors

        public InvertSelectionCommand() : base("Invert Selection", "Invert Selection")
        {
            CanExecute = true;
        }

        #endregion Constructors
        #region IParameterizableCommand Members

        [CoreCommandParameter("Selection", "CoreSelectionList")]
        public IBasicSelection Selection { set { selection = value; } }

        [CoreCommandParameter("Recipe", "Recipe")]
        public ICadScriptDocument Recipe { set { recipe = value; } }


        #endregion

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Silently returns rather than failing when nothing is loaded or no selection was
            // supplied.
            if (CadProduct == null || selection == null)
                return;
            RichSelection richSel = new RichSelection(selection, CadProduct, recipe);

            richSel.InvertOccurrenceSelection();
        }

        /// <summary>
        /// No command arguments object is produced for this command.
        /// </summary>
        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }
    }
}
