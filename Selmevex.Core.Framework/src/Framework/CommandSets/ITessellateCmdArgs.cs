/*
 * Declares the settings that a tessellation step keeps for one part named by its fingerprint: the
 * facet angle, chord height and maximum size, the mesh optimization values for polygons,
 * smoothing, holes and color boundaries, the tessellation type and three flags, along with the
 * action id and execute mode inherited from the base arguments.
 */
using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// Arguments of a step that tessellates a part and optimizes its mesh.
    /// </summary>
    public interface ITessellateCmdArgs : IFingerprintBasedArgs
    {
        double FacetAngle { get; set; }

        double FacetChordHeight { get; set; }

        double FacetMaxSize { get; set; }

        double MeshOptimizationPolygons { get; set; }

        double MeshOptimizationSmoothing { get; set; }

        bool MeshOptimizationPreserveColorBoundaries { get; set; }

        double MeshOptimizationMinHoleSize { get; set; }

        double MeshOptimizationMaxHoleSize { get; set; }

        double MeshOptimizationHolePlanarAngleTolerance { get; set; }

        TessellationType TessellateType { get; set; }

        bool IncorporateClippingPlanes { get; set; }

        bool JoinVertexData { get; set; }

        bool IgnoreFaceColors { get; set; }
    }
}
