/*
 * Holds the simplify tool's bindable state. Every setter stores its value as given and raises
 * PropertyChanged under its own property name through OnPropertyChanged. It does not compare
 * against the old value, so each assignment notifies even when nothing changed. ApplyCommand alone
 * is a plain property that raises nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// The simplify tool: tessellation kind, mesh optimization values, the hole size range and the apply command.
    /// </summary>
    public class SimplifyToolViewModel : INotifyPropertyChanged
    {
        private bool isNoTessellation;

        /// <summary>
        /// Stored independently of IsMeshTessellation, and neither setter clears the other, so
        /// keeping the two choices exclusive is left to whatever binds them.
        /// </summary>
        public bool IsNoTessellation
        {
            get { return isNoTessellation; }
            set
            {
                isNoTessellation = value;
                OnPropertyChanged();
            }
        }

        private bool isMeshTessellation;

        public bool IsMeshTessellation
        {
            get { return isMeshTessellation; }
            set
            {
                isMeshTessellation = value;
                OnPropertyChanged();
            }
        }

        private double meshOptimizationPolygons;

        public double MeshOptimizationPolygons
        {
            get { return meshOptimizationPolygons; }
            set
            {
                meshOptimizationPolygons = value;
                OnPropertyChanged();
            }
        }

        private double meshOptimizationSmoothing;

        public double MeshOptimizationSmoothing
        {
            get { return meshOptimizationSmoothing; }
            set
            {
                meshOptimizationSmoothing = value;
                OnPropertyChanged();
            }
        }

        private bool meshOptimizationPreserveColorBoundaries;

        public bool MeshOptimizationPreserveColorBoundaries
        {
            get { return meshOptimizationPreserveColorBoundaries; }
            set
            {
                meshOptimizationPreserveColorBoundaries = value;
                OnPropertyChanged();
            }
        }

        private double holeSizeMaxLimit;

        public double HoleSizeMaxLimit
        {
            get { return holeSizeMaxLimit; }
            set
            {
                holeSizeMaxLimit = value;
                OnPropertyChanged();
            }
        }

        private double holeSizeLow;

        /// <summary>
        /// HoleSizeLow and HoleSizeHigh are stored as given: neither is clamped to HoleSizeMaxLimit
        /// nor ordered against the other, so a low of 5 with a high of 2 is kept as is.
        /// </summary>
        public double HoleSizeLow
        {
            get { return holeSizeLow; }
            set
            {
                holeSizeLow = value;
                OnPropertyChanged();
            }
        }

        private double holeSizeHigh;

        public double HoleSizeHigh
        {
            get { return holeSizeHigh; }
            set
            {
                holeSizeHigh = value;
                OnPropertyChanged();
            }
        }

        private double meshOptimizationHolePlanarAngleTolerance;

        public double MeshOptimizationHolePlanarAngleTolerance
        {
            get { return meshOptimizationHolePlanarAngleTolerance; }
            set
            {
                meshOptimizationHolePlanarAngleTolerance = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// An auto property with no change notification, so a view bound before the command is
        /// assigned does not pick up a later assignment.
        /// </summary>
        public System.Windows.Input.ICommand ApplyCommand { get; set; }

        private bool canEdit;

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
        /// CallerMemberName fills propertyName with the calling setter's name, e.g. HoleSizeHigh;
        /// the null-conditional call makes raising with no subscribers a no-op.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
