/*
 * Holds the option switches, referenced component name and commands that a reorganize panel binds
 * to. Each setter stores its value and raises PropertyChanged under the property's name with no
 * equality check, so an unchanged assignment still notifies. The enabled flags, such as
 * CollapseAssemblyEnabled, are separate fields from the options they guard, such as Collapse;
 * nothing here clears an option when its enabled flag turns off.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The reorganize tool: collapse, delete and initial position switches, the referenced component and the apply command.
    /// </summary>
    public class ReorganizeToolViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts null and changes only when assigned; ChooseReferencedPartCommand is not connected
        /// to it in this class.
        /// </summary>
        private string referencedComponentName;

        public string ReferencedComponentName
        {
            get { return referencedComponentName; }
            set
            {
                referencedComponentName = value;
                OnPropertyChanged();
            }
        }

        private bool collapseAssemblyEnabled;

        public bool CollapseAssemblyEnabled
        {
            get { return collapseAssemblyEnabled; }
            set
            {
                collapseAssemblyEnabled = value;
                OnPropertyChanged();
            }
        }

        private bool setInitialPositionEnabled;

        public bool SetInitialPositionEnabled
        {
            get { return setInitialPositionEnabled; }
            set
            {
                setInitialPositionEnabled = value;
                OnPropertyChanged();
            }
        }

        private bool setInitialPosition;

        public bool SetInitialPosition
        {
            get { return setInitialPosition; }
            set
            {
                setInitialPosition = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Collapse and Delete are independent booleans; both can be true at once because neither
        /// setter clears the other.
        /// </summary>
        private bool collapse;

        public bool Collapse
        {
            get { return collapse; }
            set
            {
                collapse = value;
                OnPropertyChanged();
            }
        }

        private bool legacyControlsVisible;

        public bool LegacyControlsVisible
        {
            get { return legacyControlsVisible; }
            set
            {
                legacyControlsVisible = value;
                OnPropertyChanged();
            }
        }

        private bool referencedComponentSelectionEnabled;

        public bool ReferencedComponentSelectionEnabled
        {
            get { return referencedComponentSelectionEnabled; }
            set
            {
                referencedComponentSelectionEnabled = value;
                OnPropertyChanged();
            }
        }

        private bool delete;

        public bool Delete
        {
            get { return delete; }
            set
            {
                delete = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Assigning either command raises no PropertyChanged, so bindings see only the value
        /// present when they first read it.
        /// </summary>
        public System.Windows.Input.ICommand ApplyCommand { get; set; }

        public System.Windows.Input.ICommand ChooseReferencedPartCommand { get; set; }

        private bool canEdit;

        /// <summary>
        /// Stored alone; no other property in this class reads or updates it.
        /// </summary>
        public bool CanEdit
        {
            get { return canEdit; }
            set
            {
                canEdit = value;
                OnPropertyChanged();
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers the null-conditional invoke does nothing, so setters can run before
        /// any panel binds.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
