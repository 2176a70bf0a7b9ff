/*
 * Holds the state an inspection planning view binds to: the selected characteristic, the plan and
 * the inspection class choices, the automation text, flags and warning, and the enable state.
 * Every property with a backing field raises PropertyChanged with its own name through
 * OnPropertyChanged on each assignment, even when the value is unchanged, so bindings refresh each
 * time. Commands and the Reorder callback are plain auto-properties filled in from outside; the
 * class itself only stores them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The inspection planning tab: the characteristics of the plan, the inspection classes, the automation settings of the generating query and the commands its controller plugs in.
    /// </summary>
    public class InspectionPlanningViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Not tied to InspectionPlan: an item outside the list, or null, is stored and notified as
        /// given.
        /// </summary>
        private InspectionCharacteristic selectedCharacteristic;

        public InspectionCharacteristic SelectedCharacteristic
        {
            get { return selectedCharacteristic; }
            set
            {
                selectedCharacteristic = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created once and never replaced, so bindings keep one instance; BindingList raises
        /// ListChanged on adds and removals, and on item changes when the items raise
        /// PropertyChanged.
        /// </summary>
        public BindingList<InspectionCharacteristic> InspectionPlan { get; } = new BindingList<InspectionCharacteristic>();

        /// <summary>
        /// ObservableCollection raises CollectionChanged as classes are added or removed.
        /// </summary>
        public ObservableCollection<string> AvailableInspectionClasses { get; } = new ObservableCollection<string>();

        private string requirementTextAutomation;

        public string RequirementTextAutomation
        {
            get { return requirementTextAutomation; }
            set
            {
                requirementTextAutomation = value;
                OnPropertyChanged();
            }
        }

        private bool isRequirementTextAutomationEnabled;

        public bool IsRequirementTextAutomationEnabled
        {
            get { return isRequirementTextAutomationEnabled; }
            set
            {
                isRequirementTextAutomationEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The warning flag and its text are set independently; setting the text leaves this flag
        /// unchanged.
        /// </summary>
        private bool hasRequirementTextAutomationWarning;

        public bool HasRequirementTextAutomationWarning
        {
            get { return hasRequirementTextAutomationWarning; }
            set
            {
                hasRequirementTextAutomationWarning = value;
                OnPropertyChanged();
            }
        }

        private string requirementTextAutomationWarning;

        public string RequirementTextAutomationWarning
        {
            get { return requirementTextAutomationWarning; }
            set
            {
                requirementTextAutomationWarning = value;
                OnPropertyChanged();
            }
        }

        private bool generateCharacteristics;

        public bool GenerateCharacteristics
        {
            get { return generateCharacteristics; }
            set
            {
                generateCharacteristics = value;
                OnPropertyChanged();
            }
        }

        private string inspectionClassAutomation;

        public string InspectionClassAutomation
        {
            get { return inspectionClassAutomation; }
            set
            {
                inspectionClassAutomation = value;
                OnPropertyChanged();
            }
        }

        private bool isKeyCharacteristicAutomation;

        public bool IsKeyCharacteristicAutomation
        {
            get { return isKeyCharacteristicAutomation; }
            set
            {
                isKeyCharacteristicAutomation = value;
                OnPropertyChanged();
            }
        }

        private bool splitCharacteristicAutomation;

        public bool SplitCharacteristicAutomation
        {
            get { return splitCharacteristicAutomation; }
            set
            {
                splitCharacteristicAutomation = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Command properties raise no notification, so a view that has already read one keeps the
        /// old command after it is reassigned.
        /// </summary>
        public System.Windows.Input.ICommand AddCharacteristicCommand { get; set; }

        public System.Windows.Input.ICommand SplitCharacteristicCommand { get; set; }

        /// <summary>
        /// IsAutomationMode and IsAutomationEditable are independent: setting one never changes the
        /// other.
        /// </summary>
        private bool isAutomationMode;

        public bool IsAutomationMode
        {
            get { return isAutomationMode; }
            set
            {
                isAutomationMode = value;
                OnPropertyChanged();
            }
        }

        private bool isAutomationEditable;

        public bool IsAutomationEditable
        {
            get { return isAutomationEditable; }
            set
            {
                isAutomationEditable = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand DeleteCharacteristicCommand { get; set; }

        public System.Windows.Input.ICommand AssignToCharacteristicCommand { get; set; }

        /// <summary>
        /// Only stored and notified; the class does not change its commands' CanExecute from it.
        /// </summary>
        private bool isEnabled;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand ApplyCommand { get; set; }

        /// <summary>
        /// Null until assigned and never invoked by this class, so a caller must check for null
        /// before invoking it.
        /// </summary>
        public Action<InspectionCharacteristic, InspectionCharacteristic> Reorder { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name, so the RequirementTextAutomation
        /// setter raises "RequirementTextAutomation"; with no subscriber, the null-conditional call
        /// does nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
