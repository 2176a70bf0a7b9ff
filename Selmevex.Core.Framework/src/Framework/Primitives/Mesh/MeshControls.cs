using System;
using System.Globalization;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// Settings for making and optimising a mesh: tessellation tolerances (facet angle in radians,
    /// chord height, facet size; zero or less means automatic), the share of polygons the
    /// optimiser may remove, hole removal limits and how the mesh was generated.
    /// </summary>
    [Serializable]
    public class MeshControls
    {
        public MeshControls()
        {
        }

        public MeshControls(double facetAngle, double chordHeight, double maxFacetSize, TessellationType tessellateType,
            double meshOptimizationPercent, double smoothAngle, bool preserveColorBoundaries, double minHoleSize,
            double maxHoleSize, double meshOptimizationHolePlanarAngleTolerance, EMeshGeneration meshGeneration,
            bool appliesToWholeProduct, bool incorporateClippingPlanes, bool joinVertexData, bool ignoreFaceColors = false)
        {
            FacetAngle = facetAngle;
            ChordHeight = chordHeight;
            MaxFacetSize = maxFacetSize;
            TessellateType = tessellateType;
            MeshOptimizationPercent = meshOptimizationPercent;
            SmoothAngle = smoothAngle;
            PreserveColorBoundaries = preserveColorBoundaries ? 1 : 0;
            MinHoleSize = minHoleSize;
            MaxHoleSize = maxHoleSize;
            MeshOptimizationHolePlanarAngleTolerance = meshOptimizationHolePlanarAngleTolerance;
            MeshGeneration = meshGeneration;
            AppliesToWholeProduct = appliesToWholeProduct;
            IncorporateClippingPlanes = incorporateClippingPlanes;
            JoinVertexData = joinVertexData;
            IgnoreFaceColors = ignoreFaceColors;
        }

        public double FacetAngle { get; set; } = -1.0;

        public double ChordHeight { get; set; } = -1.0;

        public double MaxFacetSize { get; set; } = -1.0;

        public TessellationType TessellateType { get; set; } = TessellationType.e_render_tess;

        /// <summary>
        /// How much of the mesh the optimiser may remove, from 0 (nothing) to 100 (as much as it
        /// can).
        /// </summary>
        public double MeshOptimizationPercent { get; set; } = 50.0;

        /// <summary>
        /// Angle in degrees below which neighbouring triangles count as one smooth surface.
        /// </summary>
        public double SmoothAngle { get; set; } = 30.0;

        /// <summary>
        /// Non-zero to keep the borders between differently coloured faces where they are.
        /// </summary>
        public int PreserveColorBoundaries { get; set; }

        public double MinHoleSize { get; set; } = 1.0;

        public double MaxHoleSize { get; set; } = 1.0;

        /// <summary>
        /// Angle in degrees within which triangles around a hole count as one plane.
        /// </summary>
        public double MeshOptimizationHolePlanarAngleTolerance { get; set; } = 1.0;

        /// <summary>
        /// Holes are removed only when the size range is not empty.
        /// </summary>
        public bool RemoveHoles => MaxHoleSize > MinHoleSize;

        public EMeshGeneration MeshGeneration { get; set; }

        /// <summary>
        /// True when the settings were given for the whole product rather than for single parts.
        /// </summary>
        public bool AppliesToWholeProduct { get; set; }

        public bool IncorporateClippingPlanes { get; set; }

        public bool JoinVertexData { get; set; }

        public bool IgnoreFaceColors { get; set; }

        /// <summary>
        /// True when an optimised mesh may be kept for reuse under its process key.
        /// </summary>
        public bool CacheMesh { get; set; }

        /// <summary>
        /// The process key of the mesh these settings are applied to.
        /// </summary>
        public string SourceProcessKey { get; set; }

        /// <summary>
        /// A key naming every setting that changes the resulting mesh. Automatic tolerances depend
        /// on the model size, so for those the value worked out from <paramref name="modelSize"/>
        /// goes into the key: the same settings on a differently sized model give another key.
        /// </summary>
        public string MakeProcessKey(double modelSize)
        {
            double chordHeight = ChordHeight > 0 ? ChordHeight : modelSize / 1000.0;
            double maxFacetSize = MaxFacetSize > 0 ? MaxFacetSize : modelSize;
            return string.Format(CultureInfo.InvariantCulture,
                "|T{0}|A{1:G6}|C{2:G6}|S{3:G6}|O{4:G6}|M{5:G6}|P{6}|H{7:G6}-{8:G6}@{9:G6}|G{10}",
                (int)TessellateType, FacetAngle, chordHeight, maxFacetSize, MeshOptimizationPercent, SmoothAngle,
                PreserveColorBoundaries, MinHoleSize, MaxHoleSize, MeshOptimizationHolePlanarAngleTolerance,
                (int)MeshGeneration);
        }
    }
}
