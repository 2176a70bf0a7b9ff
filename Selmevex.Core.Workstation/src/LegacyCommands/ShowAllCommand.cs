/*
 * Makes every entity visible by asking the render view to show all beneath the product's root
 * occurrence. It is always enabled, and it returns without effect when there is no document,
 * product or root occurrence. The render view is injected through the RenderView parameter.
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
    public class ShowAllCommand : CoreCommand
    {
        ICoreRenderer renderControl;

        public ShowAllCommand() :
            base("Show All", "Shows all entities")
        {
            CanExecute = true;
        }

        public override string CommandName => "ShowAll";

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set { renderControl = value; }
        }

        /// <summary>
        /// Virtual so a subclass can supply the product; each read repeats the factory lookup, so
        /// OnExecute performs it twice.
        /// </summary>
        protected virtual ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList,
            ProgressTracker progressTracker, bool refreshErrorChecking = true)
        {
            throw new NotImplementedException();
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Do not run this behavior if there is no RootAssembly.
            if (CadProduct?.RootOccurrence == null) return;

            // The root occurrence id is the only argument, so the scope is everything the renderer
            // holds beneath that root.
            renderControl.ShowAll(CadProduct.RootOccurrence.Id);
        }
    }
}
