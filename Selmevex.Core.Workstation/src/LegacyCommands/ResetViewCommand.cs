/*
 * Restores the 3D view for the whole product, not just the selection. It resets placement and
 * coordinate systems of every occurrence, shows everything below the root, clears clipping planes,
 * and removes per-part view color and opacity overrides. The renderer is injected through the
 * RenderView parameter. The product is looked up from the toolkit factory on each access, and
 * execution does nothing when there is no document, product or root occurrence.
 */
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    public class ResetViewCommand : CoreCommand
    {
        private ICoreRenderer renderControl;

        public override string CommandName => "ResetView";

        public ResetViewCommand()
            : base("Reset 3D View", "Resets all placement, shows all hidden occurrences, and clears all annotations.")
        {
            // Enabled from construction; whether there is anything to reset is checked inside
            // OnExecute instead.
            CanExecute = true;
        }

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set { renderControl = value; }
        }

        /// <summary>
        /// Virtual so a subclass can supply a different product; the lookup runs again on every
        /// read.
        /// </summary>
        protected virtual ICadProduct CadProduct => CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct();

        public override ICommandArgs CreateCommandArgs()
        {
            return null;
        }

        public override ICommandOutputArgs ExecuteCommand(IScriptDocument recipe, IEnumerable<ICommandArgs> argsList, ProgressTracker progressTracker,
            bool refreshErrorChecking = true)
        {
            throw new System.NotImplementedException();
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // Do not run this behavior if there is no RootAssembly.
            if (CadProduct?.RootOccurrence == null) return;

            // Passes the ids of all occurrences in the product, not only selected ones.
            renderControl.ResetPlacementAndCoordinateSystems(CadProduct.Occurrences.Select(a => a.Id).ToList());
            renderControl.ShowAll(CadProduct.RootOccurrence.Id);
            // Clipping is cleared by handing the renderer an empty plane list.
            renderControl.SetClippingPlanes(new List<Plane3d>());

            // OfType skips every occurrence that is not a part, since only parts carry the
            // overrides cleared below.
            foreach (ICadPartOccurrence part in CadProduct.Occurrences.OfType<ICadPartOccurrence>())
            {
                var entityModified = false;

                if (part.ViewOverrideColor != null)
                {
                    part.ViewOverrideColor = null;
                    entityModified = true;
                }

                if (part.QueryViewOverrideOpacity != null)
                {
                    part.QueryViewOverrideOpacity = null;
                    entityModified = true;
                }

                // Only parts whose color or opacity was actually cleared notify observers, and
                // each such part sends both a representation change and a color change.
                if (entityModified)
                {
                    part.NotifyObservers(null, DocUpdateType.Occurrence_RepresentationChange);
                    part.NotifyObservers(null, DocUpdateType.Occurrence_ColorChange);
                }
            }
        }
    }
}
