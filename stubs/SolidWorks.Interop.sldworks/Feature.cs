// Stand-in for the CAD system's features (IFeature / Feature) and the reference geometry they can
// stand for (IRefPlane, IRefAxis, IRefPoint, IReferenceCurve, ICoordinateSystemFeatureData). A
// "Reference" feature stands for a component; others own faces, display dimensions and colours.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A feature.</summary>
    public interface IFeature
    {
        string Name { get; set; }
        int Visible { get; }
        string GetTypeName2();
        object GetNextFeature();
        object GetFirstSubFeature();
        object GetNextSubFeature();
        object GetSpecificFeature2();
        object GetDefinition();
        object GetFaces();
        object GetFirstDisplayDimension();
        object GetNextDisplayDimension(object displayDimension);
        object GetMaterialPropertyValues2(int configOpt, object configNames);
        object IsSuppressed2(int configOpt, object configNames);
        bool IsDimXpertFeature();
        bool GetBox(ref object box);
    }

    /// <summary>A feature (the class interface).</summary>
    public interface Feature : IFeature
    {
    }

    /// <summary>A reference plane.</summary>
    public interface IRefPlane
    {
        object CornerPoints { get; }
        MathTransform Transform { get; }
    }

    /// <summary>A reference axis.</summary>
    public interface IRefAxis
    {
        object GetRefAxisParams();
    }

    /// <summary>A reference point.</summary>
    public interface IRefPoint
    {
        object GetRefPoint();
    }

    /// <summary>A reference curve made of edges.</summary>
    public interface IReferenceCurve
    {
        object GetSegments();
    }

    /// <summary>The definition of a coordinate system feature.</summary>
    public interface ICoordinateSystemFeatureData
    {
        object Transform { get; }
    }

    /// <summary>A feature of the stand-in.</summary>
    public class SwFeature : Feature, IRefPlane, IRefAxis, IRefPoint, IReferenceCurve, ICoordinateSystemFeatureData
    {
        private SwFeature next;

        public SwFeature(string typeName, string name)
        {
            TypeName = typeName;
            Name = name;
        }

        public string Name { get; set; }

        public string TypeName { get; }

        /// <summary>swFeatureVisibility_e: 1 shown, 2 hidden.</summary>
        public int Visible { get; set; } = 1;

        public bool Suppressed { get; set; }

        public SwDocument Document { get; set; }

        /// <summary>The component a "Reference" feature stands for.</summary>
        public SwComponent Component { get; set; }

        public List<SwFace> Faces { get; } = new List<SwFace>();

        public List<SwFeature> SubFeatures { get; } = new List<SwFeature>();

        public List<SwDisplayDimension> DisplayDimensions { get; } = new List<SwDisplayDimension>();

        /// <summary>The feature's colour (9 material values) or null.</summary>
        public double[] Colour { get; set; }

        public bool DimXpert { get; set; }

        /// <summary>Reference geometry: the points of a plane's corners, an axis' two ends, a point, or a curve's polylines.</summary>
        public List<double[]> Points { get; } = new List<double[]>();

        /// <summary>The placement of a plane or coordinate system.</summary>
        public SwMathTransform Placement { get; set; } = SwMathTransform.Identity();

        public List<SwEdge> Segments { get; } = new List<SwEdge>();

        /// <summary>Links the features of a list in order.</summary>
        internal static void Link(IList<SwFeature> features)
        {
            for (int i = 0; i < features.Count; i++)
            {
                features[i].next = i + 1 < features.Count ? features[i + 1] : null;
                Link(features[i].SubFeatures);
            }
        }

        internal static SwFeature Find(IEnumerable<SwFeature> features, string name)
        {
            foreach (var feature in features)
            {
                if (feature.Name == name)
                {
                    return feature;
                }
                var sub = Find(feature.SubFeatures, name);
                if (sub != null)
                {
                    return sub;
                }
            }
            return null;
        }

        public string GetTypeName2() => TypeName;

        public object GetNextFeature() => next;

        public object GetFirstSubFeature() => SubFeatures.FirstOrDefault();

        public object GetNextSubFeature() => next;

        /// <summary>The component for a "Reference" feature; the feature itself for reference geometry; null otherwise.</summary>
        public object GetSpecificFeature2()
        {
            if (Component != null)
            {
                return Component;
            }
            return TypeName == "RefPlane" || TypeName == "RefAxis" || TypeName == "RefPoint" || TypeName == "CurveInFile" || TypeName == "3DSplineCurve" ? this : null;
        }

        public object GetDefinition() => TypeName == "CoordSys" ? this : null;

        public object GetFaces() => Faces.Count == 0 ? null : Faces.Cast<object>().ToArray();

        public object GetFirstDisplayDimension() => DisplayDimensions.FirstOrDefault();

        public object GetNextDisplayDimension(object displayDimension)
        {
            int index = DisplayDimensions.IndexOf(displayDimension as SwDisplayDimension);
            return index < 0 || index + 1 >= DisplayDimensions.Count ? null : DisplayDimensions[index + 1];
        }

        public object GetMaterialPropertyValues2(int configOpt, object configNames) => Colour?.Clone();

        /// <summary>One flag per configuration asked for (the stand-in's suppression holds in every configuration).</summary>
        public object IsSuppressed2(int configOpt, object configNames) => new[] { Suppressed };

        public bool IsDimXpertFeature() => DimXpert;

        /// <summary>The box of the reference geometry's points, as 6 values.</summary>
        public bool GetBox(ref object box)
        {
            var points = Points.Concat(Segments.SelectMany(s => s.Points)).Concat(Faces.SelectMany(f => f.Outer)).ToList();
            box = SwBody.Box(points);
            return box != null;
        }

        public object CornerPoints => Points.Select(p => (object)new SwMathPoint(p)).ToArray();

        public MathTransform Transform => Placement;

        object ICoordinateSystemFeatureData.Transform => Placement;

        /// <summary>The axis' start and end point, 6 values.</summary>
        public object GetRefAxisParams() => Points.Count < 2 ? null : Points[0].Concat(Points[1]).ToArray();

        public object GetRefPoint() => Points.Count == 0 ? null : new SwMathPoint(Points[0]);

        public object GetSegments() => Segments.Cast<object>().ToArray();
    }
}
