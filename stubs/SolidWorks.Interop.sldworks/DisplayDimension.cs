// Stand-in for the CAD system's dimensions (IDisplayDimension / DisplayDimension, IDimension,
// IDimensionTolerance): a display dimension is the specific object of a dimension annotation and
// holds its text parts; its dimension holds the value (metres or radians) and the tolerance.
using System;
using System.Collections.Generic;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A dimension as shown.</summary>
    public interface IDisplayDimension
    {
        int Type2 { get; }
        object GetAnnotation();
        IDimension GetDimension2(int index);
        string GetText(int whichText);
        void SetText(int whichText, string text);
    }

    /// <summary>A dimension as shown (the class interface).</summary>
    public interface DisplayDimension : IDisplayDimension
    {
        bool IsReferenceDim();
    }

    /// <summary>A dimension's value.</summary>
    public interface IDimension
    {
        int DrivenState { get; }
        bool ReadOnly { get; }
        DimensionTolerance Tolerance { get; }
        int GetType();
        bool IsReference();
        object GetSystemValue3(int whichConfigurations, object configNames);
    }

    /// <summary>A dimension's tolerance.</summary>
    public interface IDimensionTolerance
    {
        int Type { get; }
        double GetMaxValue();
        double GetMinValue();
        string GetHoleFitValue();
        string GetShaftFitValue();
    }

    /// <summary>A dimension's tolerance (the class interface).</summary>
    public interface DimensionTolerance : IDimensionTolerance
    {
    }

    /// <summary>A display dimension of the stand-in.</summary>
    public class SwDisplayDimension : DisplayDimension
    {
        public SwDisplayDimension(SwAnnotation annotation, int type)
        {
            Annotation = annotation;
            Type2 = type;
            annotation.Specific = this;
        }

        public SwAnnotation Annotation { get; }

        /// <summary>swDimensionType_e.</summary>
        public int Type2 { get; }

        public bool Reference { get; set; }

        /// <summary>The dimensions shown (one, or two for a chamfer).</summary>
        public List<SwDimension> Dimensions { get; } = new List<SwDimension>();

        public object GetAnnotation() => Annotation;

        public IDimension GetDimension2(int index) => index < Dimensions.Count ? Dimensions[index] : null;

        /// <summary>A text part by swDimensionTextParts_e.</summary>
        public string GetText(int whichText) => Annotation.Data.GetTextAtIndex(whichText);

        public void SetText(int whichText, string text)
        {
            Annotation.Data.Texts[whichText] = text;
        }

        public bool IsReferenceDim() => Reference;
    }

    /// <summary>A dimension of the stand-in.</summary>
    public class SwDimension : IDimension, DimensionTolerance
    {
        /// <summary>swDimensionDrivenState_e: 1 driven, 2 driving.</summary>
        public int DrivenState { get; set; } = 2;

        public bool ReadOnly { get; set; }

        public bool Reference { get; set; }

        /// <summary>The dimension's value kind: 0 linear, 1 angular (swDimensionParamType_e).</summary>
        public int ValueType { get; set; }

        /// <summary>The value in metres or radians.</summary>
        public double Value { get; set; }

        /// <summary>swTolType_e.</summary>
        public int Type { get; set; }

        public double Max { get; set; }

        public double Min { get; set; }

        public string HoleFit { get; set; } = string.Empty;

        public string ShaftFit { get; set; } = string.Empty;

        public DimensionTolerance Tolerance => this;

        public int GetType() => ValueType;

        public bool IsReference() => Reference;

        /// <summary>The value in each configuration asked for (the stand-in's values hold in every configuration).</summary>
        public object GetSystemValue3(int whichConfigurations, object configNames) => new[] { Value };

        public double GetMaxValue() => Max;

        public double GetMinValue() => Min;

        public string GetHoleFitValue() => HoleFit;

        public string GetShaftFitValue() => ShaftFit;
    }
}
