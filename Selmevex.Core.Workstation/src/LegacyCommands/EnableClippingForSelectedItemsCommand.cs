/*
 * Tells the render view to apply clipping to the currently selected items. It is always enabled
 * and does nothing when no CAD document is open, the document has no product, or the product has
 * no root occurrence. The renderer comes from the RenderView parameter, and CadProduct is virtual
 * so a subclass can supply the product.
 */
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Factory;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class EnableClippingForSelectedItemsCommand : CoreCommand
    {
        private ICoreRenderer coreRenderer;

        public override string CommandName => "EnableClippingForSelectedItems";

        public EnableClippingForSelectedItemsCommand() : base("Enable Clipping for Selected Items", "Clipping will be applied to the currently selected items.")
        {
            CanExecute = true;
        }

        #region Command Parameters

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set { coreRenderer = value; }
        }

        #endregion Command Parameters

        protected virtual ICadProduct CadProduct
        {
            get
            {
                var cadDocument = CoreToolkitFactory.Instance.GetCadDocument();
                return cadDocument?.GetProduct();
            }
        }

        /// <summary>
        /// Returns null, so this command supplies no command arguments.
        /// </summary>
        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // The null-conditional chain covers a missing document, a missing product and a
            // missing root occurrence in one test.
            if (CadProduct?.RootOccurrence == null)
            {
                return;
            }

            // Relies on the RenderView parameter having been set; there is no null check on
            // coreRenderer.
            coreRenderer.EnableClippingForSelectedItems();
        }
    }
}
