// Stand-in for the CAD system's DimXpert features (IDimXpertFeature / DimXpertFeature): a named
// feature of a scheme (plane, cylinder, hole...), the part faces it is made of and the annotations
// applied to it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.swdimxpert
{
    /// <summary>A DimXpert feature.</summary>
    public interface IDimXpertFeature
    {
        string Name { get; }
        swDimXpertFeatureType_e Type { get; }
    }

    /// <summary>A DimXpert feature (the class interface).</summary>
    public interface DimXpertFeature : IDimXpertFeature
    {
        int GetFaceCount();
        object GetFaces();
        int GetAppliedAnnotationCount();
        object GetAppliedAnnotations();
        object GetModelFeature();
        bool IsSuppressed();
    }

    /// <summary>A DimXpert feature of the stand-in; its faces are the part's face objects.</summary>
    public class SwDimXpertFeature : DimXpertFeature
    {
        public SwDimXpertFeature(string name, swDimXpertFeatureType_e type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public swDimXpertFeatureType_e Type { get; }

        public List<object> Faces { get; } = new List<object>();

        public List<SwDimXpertAnnotation> Applied { get; } = new List<SwDimXpertAnnotation>();

        /// <summary>The model feature the faces were made by.</summary>
        public object ModelFeature { get; set; }

        public bool Suppressed { get; set; }

        public int GetFaceCount() => Faces.Count;

        public object GetFaces() => Faces.Count == 0 ? null : Faces.ToArray();

        public int GetAppliedAnnotationCount() => Applied.Count;

        public object GetAppliedAnnotations() => Applied.Count == 0 ? null : Applied.Cast<object>().ToArray();

        public object GetModelFeature() => ModelFeature;

        public bool IsSuppressed() => Suppressed;
    }
}
