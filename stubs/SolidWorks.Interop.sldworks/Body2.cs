// Stand-in for the CAD system's bodies, faces, edges and curves (IBody2, IFace2, IEntity, IEdge,
// ICurve, ICurveParamData). Faces are planar polygons (an outer loop, optionally holes) with a
// colour, a model name, a face id and the feature that made them; curves are polylines.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A body.</summary>
    public partial interface IBody2
    {
        string Name { get; set; }
        object MaterialPropertyValues2 { get; set; }
        object GetFaces();
        object GetFirstFace();
        object GetFeatures();
        object Copy();
    }

    /// <summary>An entity that can be selected and named.</summary>
    public partial interface IEntity
    {
        string ModelName { get; set; }
        object GetComponent();
    }

    /// <summary>A face.</summary>
    public partial interface IFace2
    {
        object MaterialPropertyValues { get; set; }
        object Normal { get; }
        int GetFaceId();
        void SetFaceId(int idIn);
    }

    /// <summary>An edge of a curve.</summary>
    public interface IEdge
    {
        object GetCurve();
        object GetCurveParams3();
    }

    /// <summary>A curve.</summary>
    public interface ICurve
    {
        object GetTessPts(double chordTolerance, double lengthTolerance, object startPoint, object endPoint);
    }

    /// <summary>The parameters of an edge's curve.</summary>
    public interface ICurveParamData
    {
        object StartPoint { get; }
        object EndPoint { get; }
    }

    /// <summary>A body of the stand-in: solid (type 0) or sheet (type 1).</summary>
    public partial class SwBody : IBody2
    {
        public string Name { get; set; }

        public int BodyType { get; set; }

        public bool Visible { get; set; } = true;

        public object MaterialPropertyValues2 { get; set; }

        public List<SwFace> Faces { get; } = new List<SwFace>();

        public List<SwFeature> Features { get; } = new List<SwFeature>();

        public object GetFaces() => Faces.Count == 0 ? null : Faces.Cast<object>().ToArray();

        public object GetFirstFace() => Faces.FirstOrDefault();

        public object GetFeatures() => Features.Count == 0 ? null : Features.Cast<object>().ToArray();

        /// <summary>A copy outside any document.</summary>
        public object Copy() => CopyInto(null);

        internal SwBody CopyInto(SwPartDocument owner)
        {
            var copy = new SwBody { Name = Name, BodyType = BodyType, MaterialPropertyValues2 = MaterialPropertyValues2 };
            foreach (var face in Faces)
            {
                var f = new SwFace(copy, face.Outer, face.Holes)
                {
                    ModelName = face.ModelName,
                    MaterialPropertyValues = face.MaterialPropertyValues,
                    CopiedFrom = face.CopiedFrom ?? face
                };
                copy.Faces.Add(f);
            }
            return copy;
        }

        /// <summary>Min and max corners (6 values) of points; null when there are none.</summary>
        internal static double[] Box(IEnumerable<double[]> points)
        {
            double[] box = null;
            foreach (var p in points)
            {
                if (box == null)
                {
                    box = new[] { p[0], p[1], p[2], p[0], p[1], p[2] };
                }
                for (int i = 0; i < 3; i++)
                {
                    box[i] = Math.Min(box[i], p[i]);
                    box[i + 3] = Math.Max(box[i + 3], p[i]);
                }
            }
            return box;
        }
    }

    /// <summary>A planar face of the stand-in.</summary>
    public partial class SwFace : IFace2, IEntity
    {
        private int faceId;

        public SwFace(SwBody body, IList<double[]> outer, IList<IList<double[]>> holes = null)
        {
            Body = body;
            Outer = outer.ToList();
            Holes = holes?.ToList() ?? new List<IList<double[]>>();
        }

        public SwBody Body { get; }

        public List<double[]> Outer { get; }

        public List<IList<double[]>> Holes { get; }

        /// <summary>The feature that made the face.</summary>
        public SwFeature Feature { get; set; }

        /// <summary>The component in whose context the face was handed out (assembly annotations).</summary>
        public SwComponent Component { get; set; }

        /// <summary>The face this one was copied from.</summary>
        public SwFace CopiedFrom { get; set; }

        public string ModelName { get; set; } = string.Empty;

        public object MaterialPropertyValues { get; set; }

        public object Normal
        {
            get
            {
                var n = new double[3];
                for (int i = 0; i < Outer.Count; i++)
                {
                    var a = Outer[i];
                    var b = Outer[(i + 1) % Outer.Count];
                    n[0] += (a[1] - b[1]) * (a[2] + b[2]);
                    n[1] += (a[2] - b[2]) * (a[0] + b[0]);
                    n[2] += (a[0] - b[0]) * (a[1] + b[1]);
                }
                double length = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
                return length == 0 ? n : new[] { n[0] / length, n[1] / length, n[2] / length };
            }
        }

        public int GetFaceId() => faceId;

        public void SetFaceId(int idIn)
        {
            faceId = idIn;
        }

        public object GetComponent() => Component;

        internal double Area()
        {
            var n = (double[])Normal;
            double sum = 0;
            for (int i = 0; i < Outer.Count; i++)
            {
                var a = Outer[i];
                var b = Outer[(i + 1) % Outer.Count];
                var c = new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
                sum += c[0] * n[0] + c[1] * n[1] + c[2] * n[2];
            }
            return Math.Abs(sum) / 2;
        }

        internal double[] Centroid() => new[] { Outer.Average(p => p[0]), Outer.Average(p => p[1]), Outer.Average(p => p[2]) };
    }

    /// <summary>A polyline edge of a reference curve; it is its own curve.</summary>
    public class SwEdge : IEdge, ICurve, ICurveParamData
    {
        public SwEdge(IList<double[]> points)
        {
            Points = points.ToList();
        }

        public List<double[]> Points { get; }

        public object StartPoint => Points.First();

        public object EndPoint => Points.Last();

        public object GetCurve() => this;

        public object GetCurveParams3() => this;

        /// <summary>The polyline's points as flat x, y, z values.</summary>
        public object GetTessPts(double chordTolerance, double lengthTolerance, object startPoint, object endPoint) =>
            Points.SelectMany(p => p).ToArray();
    }
}
