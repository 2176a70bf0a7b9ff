using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;


namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Resets all placement.
    /// </summary>
    public class ResetAllPlacementCommand : CoreCommand
    {
        /// <summary>
        /// The render control
        /// </summary>
        private ICoreRenderer _renderControl;

        /// <summary>
        /// Gets the friendly name of the command.
        /// </summary>
        /// <value>The name of the command.</value>
        public override string CommandName
        {
            // Name used to find the command; renaming breaks callers that refer to it.
            get { return "ResetAllPlacement"; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResetAllPlacementCommand"/> class.
        /// </summary>
        public ResetAllPlacementCommand() : base("Reset All Placement", "Moves all occurrences back to their original locations")
        {
            // Always enabled; with no product open OnExecute does nothing.
            base.CanExecute = true;
        }

        /// <summary>
        /// Sets the render view parameter
        /// </summary>
        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            // Write-only; the framework supplies the "RenderView" renderer before execution, and
            // OnExecute dereferences it without a null check.
            set { _renderControl = value; }
        }

        /// <summary>
        /// Creates the command args associated with this command
        /// </summary>
        /// <returns>The command args which describes all the arguments used to perform this command</returns>
        public override ICommandArgs CreateCommandArgs()
        {
            // No args: the command runs directly on all occurrences of the current product.
            return null;
        }

        protected virtual ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        /// <summary>
        /// Called to begin executing a command on the main thread (when CommandArgs is not required).
        /// </summary>
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            if (CadProduct == null) return;
            // Passes the ids of every occurrence in the product, so all placements reset at once.
            _renderControl.ResetPlacementAndCoordinateSystems(CadProduct.Occurrences.Select(a=>a.Id).ToList());
        }
    }
}
