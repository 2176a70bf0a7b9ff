/*
 * Owns the five tab controllers of the transformation inspector and routes view events to them.
 * The constructor records the view's current command name in the SelectedCadCommandName container
 * variable, builds the tabs with a shared selection, app controller and command container, and
 * runs one Update with a new RichSelection. When the view's active command changes, each tab is
 * marked active only if its TabCommandType matches the parsed command. Update and Refresh then
 * reach only the active tabs, and animation start and finish toggle the view's non-animation tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Animation;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;

namespace Selmevex.Core.Workstation.Controllers
{
    public class TransformationInspectorController
    {
        private readonly ITransformationInspectorView view;
        private readonly ICadBaseController appController;

        private readonly IBasicSelection selection;
        
        public event EventHandler<EventArgs> ActiveCommandChanged;
        /// <summary>
        /// Filled only in the constructor; the order of the Add calls is the order in which Update
        /// and Refresh visit the tabs.
        /// </summary>
        private readonly List<ITransformationInspectorTabController> _tabControllers = new List<ITransformationInspectorTabController>();
        
        public TransformationInspectorController(ISelmevexTreeControlObsolete treeControlObsolete,
                                                 ISelmevexTreeControl treeControl,
                                                 RenderController renderController,
                                                 IScriptDocument commandContainer,
                                                 ITransformationInspectorView view,
                                                 ITreeObjectProvider treeObjectProvider,
                                                 ICadBaseController appController,
                                                 IUserInputService userInputService,
                                                 IReorganizeSettingsMapper mapper,
                                                 IBasicSelection selection,
                                                 IAnimationEngine animationEngine,
                                                 IDynamicObjectTypeProvider dynamicObjectTypeFilter,
                                                 MainWindowViewModel mainWindowViewModel)
        {
            this.view = view;
            this.appController = appController;
            this.selection = selection;

            // At construction only the container variable is set; tabs are activated when the view
            // raises ActiveCommandChanged.
            view.ActiveCommandChanged += OnViewCommandChanged;
            OnCadCommandChange(view.ActiveCommandName);

            _tabControllers.Add(new ReorganizeTabController(selection, appController, commandContainer, view, treeObjectProvider, userInputService, mapper));
            _tabControllers.Add(new AttributesTabController(selection, appController, commandContainer, view.AttributeControl, "Trans_Inspector_ApplyChangeAttributes", false, visible => view.AttributesToolVisible = visible, dynamicObjectTypeFilter, mainWindowViewModel));
            _tabControllers.Add(new SimplifyTabController(selection, appController, commandContainer, view, treeObjectProvider));
            _tabControllers.Add(new ProcessPlanningTabController(selection, appController, commandContainer, view, treeControlObsolete, treeControl, userInputService, renderController.MvcView, renderController, animationEngine));
            _tabControllers.Add(new InspectionPlanningTabController(selection, appController, commandContainer, view, userInputService, view.InspectionPlanningDispatcher));

            // This first update reaches only tabs whose IsActive is already true.
            Update(CreateNewRichSelection());
        }

        private IRichSelection CreateNewRichSelection()
        {
            // Each call builds a new snapshot from the current selection, product and script
            // document.
            return new RichSelection(Selection, appController.CadProduct, appController.CadScriptDocument);
        }

        private void OnCadCommandChange(string newCmd)
        {
            appController.SetVariableInCommandContainer("SelectedCadCommandName", newCmd);
        }

        private void OnViewCommandChanged(object sender, EventArgs e)
        {
            string cadCommand = view.ActiveCommandName;
            OnCadCommandChange(cadCommand);
            var cmd = CadCommandNames.GetCommandEnumFromStringName(cadCommand);

            foreach (var controller in _tabControllers)
            {
                // A tab becomes active only when its command type equals the parsed command; every
                // other tab is deactivated.
                controller.IsActive = cmd == controller.TabCommandType;
            }
            // Raised after the tabs have been updated, passing on the view's event args.
            ActiveCommandChanged?.Invoke(this, e);
        }

        private IBasicSelection Selection => selection;

        /// <summary>
        /// The constructor adds one ProcessPlanningTabController, so First always finds it.
        /// </summary>
        public ProcessPlanningViewModel ProcessPlanningViewModel => _tabControllers.OfType<ProcessPlanningTabController>().First().ViewModel;

        public InspectionPlanningViewModel InspectionPlanningViewModel => _tabControllers.OfType<InspectionPlanningTabController>().First().ViewModel;

        /// <summary>
        /// Inactive tabs are skipped, so a tab sees selection changes only while its command is the
        /// view's active one.
        /// </summary>
        protected internal void Update(IRichSelection currentSelection)
        {
            foreach (var controller in _tabControllers)
            {
                if (controller.IsActive)
                {
                    controller.Update(currentSelection);
                }
            }
        }

        public void StartedPlayingAnimation()
        {
            // Disables the view's non-animation tabs during playback; FinishedPlayingAnimation
            // enables them again.
            view.EnableNonAnimationTabs(false);
        }

        public void FinishedPlayingAnimation()
        {
            view.EnableNonAnimationTabs(true);
        }

        public void Refresh()
        {
            foreach (var controller in _tabControllers)
            {
                if (controller.IsActive)
                {
                    controller.Refresh();
                }
            }
        }
    }
}
