
/*
 * Isolates the selected component occurrences in the renderer. Everything from the root occurrence
 * is hidden, then only the selected occurrences are shown. Enablement is recomputed on each
 * selection change, and the renderer is supplied through the RenderView parameter.
 */
namespace Selmevex.Core.Workstation.LegacyCommands
{
    using System.Linq;
    using System.Collections.Generic;

    using Selmevex.Core.Component.UI.Interfaces.DataObjects;
    using Selmevex.Core.Framework.CommandSets;
    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Toolkits;
    using Selmevex.Core.Framework.Utility;

    /// <summary>
    /// Hides everything except the selected entities
    /// </summary>
    public class IsolateCommand : SelectedEntityWatcher
    {
        private ICoreRenderer render;

        public override string CommandName
        {
            get { return "Isolate"; }
        }

        #region Constructors
        public IsolateCommand()
            : base("Isolate", "Shows only the selected entities")
        {
        }

        #endregion

        #region ICoreCommand Members

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderControl
        {
            set { render = value; }
        }

        #endregion

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // The root occurrence id is the hide set and the selected component occurrence ids are
            // the show set. The mode also includes construction geometry one level down.
            render.HideThenShowObjects(new List<int>() { CadProduct.RootOccurrence.Id }
            , CurrentSelection.GetComponentOccurrences().Select(a => a.Id).ToList()
            , false, EHideShowMode.IncludeConstructionGeometryNextLevel);
        }
        protected override void OnSelectionChanged()
        {
            // The command requires a loaded product and at least one selected component
            // occurrence.
            CanExecute = CadProduct != null && CurrentSelection.IsAnyComponentOccurrenceSelected;
        }
    }
}
