/*
 * Holds the tessellation facet limits, mesh optimization values, a tessellation type and a
 * clipping-plane switch, each stored in a plain field behind a property that raises
 * PropertyChanged on every write. Each setter stores the value as given, with no range check and
 * no comparison to the old value, then calls OnPropertyChanged. That method names the property
 * through the caller-member attribute, so a bound view refreshes just that field. Until set, every
 * number is 0, each bool false and TessellateType its enum's zero value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.DataObjects
{
    /// <summary>
    /// The tessellation and mesh optimization settings the simplify tool edits.
    /// </summary>
    public class TessellationSettings : INotifyPropertyChanged
    {
        private double facetAngle;

        public double FacetAngle
        {
            get { return facetAngle; }
            // Writing the same value again still raises PropertyChanged, because the setter never
            // compares it with the stored one.
            set
            {
                facetAngle = value;
                OnPropertyChanged();
            }
        }

        private double facetChordHeight;

        public double FacetChordHeight
        {
            get { return facetChordHeight; }
            set
            {
                facetChordHeight = value;
                OnPropertyChanged();
            }
        }

        private double facetMaxSize;

        public double FacetMaxSize
        {
            get { return facetMaxSize; }
            set
            {
                facetMaxSize = value;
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

        /// <summary>
        /// Nothing here ties the minimum to the maximum, so a minimum above
        /// MeshOptimizationMaxHoleSize is stored as given.
        /// </summary>
        private double meshOptimizationMinHoleSize;

        public double MeshOptimizationMinHoleSize
        {
            get { return meshOptimizationMinHoleSize; }
            set
            {
                meshOptimizationMinHoleSize = value;
                OnPropertyChanged();
            }
        }

        private double meshOptimizationMaxHoleSize;

        public double MeshOptimizationMaxHoleSize
        {
            get { return meshOptimizationMaxHoleSize; }
            set
            {
                meshOptimizationMaxHoleSize = value;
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

        private TessellationType tessellateType;

        public TessellationType TessellateType
        {
            get { return tessellateType; }
            set
            {
                tessellateType = value;
                OnPropertyChanged();
            }
        }

        private bool incorporateClippingPlanes;

        public bool IncorporateClippingPlanes
        {
            get { return incorporateClippingPlanes; }
            set
            {
                incorporateClippingPlanes = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The compiler fills in propertyName from the calling member, so a call from the
        /// FacetAngle setter reports "FacetAngle".
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call reads the handler once, and with no subscribers nothing is
            // raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
