/*
 * Holds one attribute row for data binding. It has a display name, eight flags saying which object
 * kinds the attribute is applied to, eight matching flags saying which kinds it may be applied to,
 * and a duplicate marker. Every setter stores the value and then raises PropertyChanged with its
 * own name, even when the value did not change, so bound controls refresh on each assignment. The
 * class does not check an apply flag against its can-apply flag; each one is stored on its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Selmevex.Core.Framework.DynamicObjectModel
{
    /// <summary>
    /// A row of the attribute editor: an attribute, the kinds of objects it is applied to, and which kinds it can be applied to.
    /// </summary>
    public class AttributeRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Each property has its own private backing field, and no constructor sets them, so all
        /// flags start false and the name starts null.
        /// </summary>
        private string attributeDisplayName;

        public string AttributeDisplayName
        {
            get { return attributeDisplayName; }
            set
            {
                attributeDisplayName = value;
                // CallerMemberName fills in "AttributeDisplayName", so the setter passes no name.
                OnPropertyChanged();
            }
        }

        private bool applyToComponentOccurrence;

        /// <summary>
        /// Component occurrence, component and occurrence are three separate flags; setting one
        /// changes none of the others.
        /// </summary>
        public bool ApplyToComponentOccurrence
        {
            get { return applyToComponentOccurrence; }
            set
            {
                applyToComponentOccurrence = value;
                OnPropertyChanged();
            }
        }

        private bool applyToComponent;

        public bool ApplyToComponent
        {
            get { return applyToComponent; }
            set
            {
                applyToComponent = value;
                OnPropertyChanged();
            }
        }

        private bool applyToInstance;

        public bool ApplyToInstance
        {
            get { return applyToInstance; }
            set
            {
                applyToInstance = value;
                OnPropertyChanged();
            }
        }

        private bool applyToGdt;

        public bool ApplyToGdt
        {
            get { return applyToGdt; }
            set
            {
                applyToGdt = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Distinct from ApplyToComponentOccurrence; each is bound and notified under its own name.
        /// </summary>
        private bool applyToOccurrence;

        public bool ApplyToOccurrence
        {
            get { return applyToOccurrence; }
            set
            {
                applyToOccurrence = value;
                OnPropertyChanged();
            }
        }

        private bool applyToWorkspace;

        public bool ApplyToWorkspace
        {
            get { return applyToWorkspace; }
            set
            {
                applyToWorkspace = value;
                OnPropertyChanged();
            }
        }

        private bool applyToSup;

        public bool ApplyToSup
        {
            get { return applyToSup; }
            set
            {
                applyToSup = value;
                OnPropertyChanged();
            }
        }

        private bool applyToView;

        public bool ApplyToView
        {
            get { return applyToView; }
            set
            {
                applyToView = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// No code here sets it; it is a stored flag for whoever builds the rows.
        /// </summary>
        private bool isDuplicate;

        public bool IsDuplicate
        {
            get { return isDuplicate; }
            set
            {
                isDuplicate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The can-apply flags begin here, one for each apply flag above, though in a different
        /// order.
        /// </summary>
        private bool canApplyToWorkspace;

        public bool CanApplyToWorkspace
        {
            get { return canApplyToWorkspace; }
            set
            {
                // Setting a can-apply flag to false leaves the matching apply flag as it was.
                canApplyToWorkspace = value;
                OnPropertyChanged();
            }
        }

        private bool canApplyToComponent;

        public bool CanApplyToComponent
        {
            get { return canApplyToComponent; }
            set
            {
                canApplyToComponent = value;
                OnPropertyChanged();
            }
        }

        private bool canApplyToInstance;

        public bool CanApplyToInstance
        {
            get { return canApplyToInstance; }
            set
            {
                canApplyToInstance = value;
                OnPropertyChanged();
            }
        }

        private bool canApplyToComponentOccurrence;

        public bool CanApplyToComponentOccurrence
        {
            get { return canApplyToComponentOccurrence; }
            set
            {
                canApplyToComponentOccurrence = value;
                OnPropertyChanged();
            }
        }

        private bool canApplyToOccurrence;

        public bool CanApplyToOccurrence
        {
            get { return canApplyToOccurrence; }
            set
            {
                canApplyToOccurrence = value;
                OnPropertyChanged();
            }
        }

        private bool canApplyToGdt;

        public bool CanApplyToGdt
        {
            get { return canApplyToGdt; }
            set
            {
                canApplyToGdt = value;
                OnPropertyChanged();
            }
        }

        private bool canApplyToSup;

        public bool CanApplyToSup
        {
            get { return canApplyToSup; }
            set
            {
                canApplyToSup = value;
                OnPropertyChanged();
            }
        }

        private bool canApplyToView;

        public bool CanApplyToView
        {
            get { return canApplyToView; }
            set
            {
                canApplyToView = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Null until a handler subscribes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Protected so subclasses can raise it for their own properties; an explicit name
        /// overrides the one CallerMemberName would supply.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call makes raising with no subscribers a no-op. It reads the
            // delegate once, so a handler removed on another thread between the test and the call
            // cannot cause a null call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
