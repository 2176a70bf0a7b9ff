using Selmevex.Core.Workstation.Controllers;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// What the main window asks of the transformation inspector beyond its own members.
    /// </summary>
    public static class TransformationInspectorControllerExtensions
    {
        /// <summary>
        /// The inspection tool starts over: no characteristic is selected (the view it showed
        /// was reset).
        /// </summary>
        public static void ResetInspectionToolState(this TransformationInspectorController inspector)
        {
            inspector.InspectionPlanningViewModel.SelectedCharacteristic = null;
        }
    }
}
