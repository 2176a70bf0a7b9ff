/*
 * Holds one set of reorganize choices as bindable properties. Each setter stores its value and
 * raises PropertyChanged with its own name, even when the value is unchanged. Clone copies the
 * values into a new object without raising any notification.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>The reorganize settings of the reorganize tool or of one occurrence.</summary>
    public class ReorganizeSettings : IReorganizeSettings, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as NotSpecified rather than the enum's first member, Copy, so an untouched
        /// setting does not ask for a copy.
        /// </summary>
        private RestructureType restructureType = RestructureType.NotSpecified;
        /// <summary>
        /// Null until set, giving a third state apart from true and false.
        /// </summary>
        private bool? collapseAssembly;
        private ICoreFingerprint referencedPart;
        private ICadComponentOccurrence sourceLocation;

        public event PropertyChangedEventHandler PropertyChanged;

        public RestructureType RestructureType
        {
            get { return restructureType; }
            set
            {
                restructureType = value;
                OnPropertyChanged();
            }
        }

        public bool? CollapseAssembly
        {
            get { return collapseAssembly; }
            set
            {
                collapseAssembly = value;
                OnPropertyChanged();
            }
        }

        public ICoreFingerprint ReferencedPart
        {
            get { return referencedPart; }
            set
            {
                referencedPart = value;
                OnPropertyChanged();
            }
        }

        public ICadComponentOccurrence SourceLocation
        {
            get { return sourceLocation; }
            set
            {
                sourceLocation = value;
                OnPropertyChanged();
            }
        }

        /// <summary>A copy with the same values (the referenced objects are shared).</summary>
        public object Clone()
        {
            // Sets the backing fields directly, so building the copy raises no PropertyChanged,
            // and the copy starts with no subscribers.
            return new ReorganizeSettings
            {
                restructureType = restructureType,
                collapseAssembly = collapseAssembly,
                referencedPart = referencedPart,
                sourceLocation = sourceLocation,
            };
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter reports itself.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
