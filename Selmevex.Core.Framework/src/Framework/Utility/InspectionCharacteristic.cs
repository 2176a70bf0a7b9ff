/*
 * Holds the display values of one inspection characteristic row as bindable properties. The
 * constructor fixes the row's id, its tab and the characteristic it was split from; every other
 * property is a settable text, flag, image or camera settings value. Each setter stores the value
 * first and then calls OnPropertyChanged, which raises PropertyChanged with that property's name,
 * so a bound view reads the new value. No setter compares the old and new values, so assigning an
 * equal value still raises the event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// One characteristic row of the inspection planning tab, filled from the evaluated plan record.
    /// </summary>
    public class InspectionCharacteristic : INotifyPropertyChanged
    {
        /// <summary>
        /// Nothing is checked or copied here. The parent may be null, and these three values stay
        /// fixed afterwards because their setters are private and only this constructor assigns
        /// them.
        /// </summary>
        public InspectionCharacteristic(Guid id, InspectionPlanningViewModel viewModel, InspectionCharacteristic parent)
        {
            Id = id;
            ViewModel = viewModel;
            Parent = parent;
        }

        /// <summary>The characteristic's id in the inspection plan.</summary>
        public Guid Id { get; private set; }

        /// <summary>The tab the characteristic is listed in.</summary>
        public InspectionPlanningViewModel ViewModel { get; private set; }

        /// <summary>The characteristic this one was split from, null for a top-level one.</summary>
        public InspectionCharacteristic Parent { get; private set; }

        /// <summary>
        /// Like every backing field below, this starts at its default (null, 0 or false) until its
        /// property is first set.
        /// </summary>
        private string number;

        public string Number
        {
            get { return number; }
            set
            {
                number = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This class reads the value nowhere else. Each assignment, even of the same number,
        /// raises PropertyChanged for LightweightUpdateCounter.
        /// </summary>
        private int lightweightUpdateCounter;

        public int LightweightUpdateCounter
        {
            get { return lightweightUpdateCounter; }
            set
            {
                lightweightUpdateCounter = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Kept apart from LightweightUpdateCounter: assigning one raises the event only under its
        /// own name, so a listener can tell the two apart.
        /// </summary>
        private int heavyweightUpdateCounter;

        public int HeavyweightUpdateCounter
        {
            get { return heavyweightUpdateCounter; }
            set
            {
                heavyweightUpdateCounter = value;
                OnPropertyChanged();
            }
        }

        private string inspectionClass;

        public string InspectionClass
        {
            get { return inspectionClass; }
            set
            {
                inspectionClass = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The allowances and limits are kept as the given text; this class neither parses them nor
        /// compares lower with upper.
        /// </summary>
        private string lowerAllowance;

        public string LowerAllowance
        {
            get { return lowerAllowance; }
            set
            {
                lowerAllowance = value;
                OnPropertyChanged();
            }
        }

        private string lowerSpecificationLimit;

        public string LowerSpecificationLimit
        {
            get { return lowerSpecificationLimit; }
            set
            {
                lowerSpecificationLimit = value;
                OnPropertyChanged();
            }
        }

        private string nominalValue;

        public string NominalValue
        {
            get { return nominalValue; }
            set
            {
                nominalValue = value;
                OnPropertyChanged();
            }
        }

        private string type;

        public string Type
        {
            get { return type; }
            set
            {
                type = value;
                OnPropertyChanged();
            }
        }

        private string unitDescription;

        public string UnitDescription
        {
            get { return unitDescription; }
            set
            {
                unitDescription = value;
                OnPropertyChanged();
            }
        }

        private string upperAllowance;

        public string UpperAllowance
        {
            get { return upperAllowance; }
            set
            {
                upperAllowance = value;
                OnPropertyChanged();
            }
        }

        private string upperSpecificationLimit;

        public string UpperSpecificationLimit
        {
            get { return upperSpecificationLimit; }
            set
            {
                upperSpecificationLimit = value;
                OnPropertyChanged();
            }
        }

        private bool isKeyCharacteristic;

        public bool IsKeyCharacteristic
        {
            get { return isKeyCharacteristic; }
            set
            {
                isKeyCharacteristic = value;
                OnPropertyChanged();
            }
        }

        private string specialNote;

        public string SpecialNote
        {
            get { return specialNote; }
            set
            {
                specialNote = value;
                OnPropertyChanged();
            }
        }

        private string requirementText;

        public string RequirementText
        {
            get { return requirementText; }
            set
            {
                requirementText = value;
                OnPropertyChanged();
            }
        }

        private string warning;

        public string Warning
        {
            get { return warning; }
            set
            {
                warning = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Takes any WPF ImageSource; the frozen BitmapImage returned by
        /// ImageHelpers.CreateImageSource is one such value.
        /// </summary>
        private System.Windows.Media.ImageSource processedImage;

        public System.Windows.Media.ImageSource ProcessedImage
        {
            get { return processedImage; }
            set
            {
                processedImage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Only replacing the reference raises PropertyChanged; a change made inside the settings
        /// object does not.
        /// </summary>
        private ICameraSettings cameraSettings;

        public ICameraSettings CameraSettings
        {
            get { return cameraSettings; }
            set
            {
                cameraSettings = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Raised synchronously on the thread that assigns the property; with no subscriber,
        /// nothing happens.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name, for example "Number" when Number's setter
        /// calls this. A caller that is not a property must pass the name itself. The method is
        /// protected so a derived class can raise the event too.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
