using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// The step put first in the process plan when some animation sequences are bound to no step
    /// of the current work instruction table; it gathers those sequences and takes no
    /// assignments, renames or moves.
    /// </summary>
    public class UnboundAnimationsProcessStep : ProcessStep
    {
        public const string StepName = "Unbound animations";

        public UnboundAnimationsProcessStep(ProcessPlanningViewModel viewModel)
            : base(viewModel, new LinkingText(StepName), 0, 0, false, null, new LinkingText(StepName), false)
        {
            HasAnimation = true;
        }
    }
}
