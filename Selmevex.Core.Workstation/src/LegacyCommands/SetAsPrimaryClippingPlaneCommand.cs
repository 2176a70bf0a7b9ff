/*
 * Asks the render view to make its currently selected clipping plane the primary one. The command
 * is enabled from construction, and at execution it does nothing unless the factory yields a
 * product with a root occurrence. The render view comes from the RenderView parameter.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class SetAsPrimaryClippingPlaneCommand : CoreCommand
    {
        public override string CommandName => "SetAsPrimaryClippingPlane";

        private ICoreRenderer renderControl;

        public SetAsPrimaryClippingPlaneCommand() : 
                base("Set as Primary Clipping Plane", "Sets the currently selected clipping plane as the primary clipping plane for PDF export.")
        {
            // Always enabled; the case with no document is handled inside OnExecute.
            CanExecute = true;
        }        
        
        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set { renderControl = value; }
        }

        /// <summary>
        /// Private and non-virtual, unlike the same lookup in ResetViewCommand and ShowAllCommand,
        /// so subclasses cannot supply another product.
        /// </summary>
        private ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, 
            Core.Framework.Documents.ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            throw new NotImplementedException();
        }

        protected override void OnExecute(Core.Framework.Documents.ProgressTracker progressTracker, object commandParameter)
        {
            // Do nothing unless there is a RootAssembly.
            if (CadProduct?.RootOccurrence == null) return;

            // The renderer's own selection state decides which plane becomes primary, since no
            // argument is passed.
            renderControl.SetCurrentlySelectedClippingPlaneAsPrimary();
        }
    }
}
