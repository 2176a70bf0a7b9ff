// Stand-in for the CAD system's DimXpert scheme of a part (IDimXpertPart): its annotations
// (dimension and geometric tolerances, datums), its features and its block tolerances.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.swdimxpert
{
    /// <summary>The DimXpert scheme of a part.</summary>
    public interface IDimXpertPart
    {
        int GetAnnotationCount();
        object GetAnnotations();
        DimXpertBlockTolerances GetBlockTolerances();
    }

    /// <summary>The block tolerances of a scheme.</summary>
    public interface DimXpertBlockTolerances
    {
        swDimXpertBlockToleranceType_e Type { get; }
    }

    /// <summary>A DimXpert scheme of the stand-in.</summary>
    public class SwDimXpertPart : IDimXpertPart, DimXpertBlockTolerances
    {
        public List<SwDimXpertAnnotation> Annotations { get; } = new List<SwDimXpertAnnotation>();

        public List<SwDimXpertFeature> Features { get; } = new List<SwDimXpertFeature>();

        public swDimXpertBlockToleranceType_e Type { get; set; }

        public int GetAnnotationCount() => Annotations.Count;

        public object GetAnnotations() => Annotations.Count == 0 ? null : Annotations.Cast<object>().ToArray();

        public DimXpertBlockTolerances GetBlockTolerances() => this;
    }
}
