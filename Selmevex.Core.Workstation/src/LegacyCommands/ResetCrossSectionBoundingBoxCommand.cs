using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// Resets the cross section bounding box, allowing it to grow to fit all visible geometry.
    /// </summary>
    public class ResetCrossSectionBoundingBoxCommand : CoreCommand
    {
        /// <summary>
        /// Set only through RenderControl; OnExecute dereferences it without a null check.
        /// </summary>
        private ICoreRenderer _renderControl;

        /// <summary>
        /// The friendly name of the command.
        /// </summary>
        public override string CommandName
        {
            // Name used to find the command; renaming breaks callers that refer to it.
            get { return "ResetCrossSectionBoundingBox"; }
        }

        /// <summary>
        /// ctor
        /// </summary>
        public ResetCrossSectionBoundingBoxCommand() : base("Reset Cross-Section Bounding Box", "Resets the cross-section bounding box to include all visible geometry.")
        {
            // Always enabled; OnExecute returns early when no product or root occurrence exists.
            base.CanExecute = true;
        }

        /// <summary>
        /// Sets the render view parameter
        /// </summary>
        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set { _renderControl = value; }
        }

        protected virtual ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        /// <summary>
        /// Creates the command args associated with this command
        /// </summary>
        /// <returns>The command args which describes all the arguments used to perform this command</returns>
        public override ICommandArgs CreateCommandArgs()
        {
            // No args: the reset needs no input beyond the renderer.
            return null;
        }

        /// <summary>
        /// Called to begin executing a command on the main thread (when CommandArgs is not required).
        /// </summary>
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Read once into a local because each CadProduct access queries the factory again.
            var cadProduct = CadProduct;
            if (cadProduct?.RootOccurrence == null) return;

            _renderControl.ResetCrossSectionBoundingBox();
        }
    }
}
