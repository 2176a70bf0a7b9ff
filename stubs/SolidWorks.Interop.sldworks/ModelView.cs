// Stand-in for the CAD system's model views (IModelView / ModelView: a window onto the model with
// its orientation, translation and scale), its view manager with section views
// (IModelViewManager, ISectionViewData) and the named 3D views of a document (IView3D).
using System;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>A model view.</summary>
    public interface IModelView
    {
        MathTransform Orientation3 { get; set; }
        MathVector Translation3 { get; set; }
        double Scale2 { get; set; }
        MathTransform Transform { get; }
        ModelView GetNext();
    }

    /// <summary>A model view (the class interface).</summary>
    public partial interface ModelView : IModelView
    {
        double Scale { get; set; }
        void GraphicsRedraw(object rect);
        void RotateAboutCenter(double xAngle, double yAngle);
    }

    /// <summary>A vector (the class interface).</summary>
    public interface MathVector : IMathVector
    {
    }

    /// <summary>A model view of the stand-in.</summary>
    public partial class SwModelView : ModelView
    {
        public SwModelView(SwDocument document)
        {
            Document = document;
        }

        public SwDocument Document { get; }

        public MathTransform Orientation3 { get; set; } = SwMathTransform.Identity();

        public MathVector Translation3 { get; set; } = new SwMathVectorClass(new double[3]);

        public double Scale2 { get; set; } = 1;

        /// <summary>The zoom of the window (the same value as Scale2).</summary>
        public double Scale
        {
            get => Scale2;
            set => Scale2 = value;
        }

        /// <summary>Orientation, translation and scale together, as one transform.</summary>
        public MathTransform Transform
        {
            get
            {
                var data = (double[])Orientation3.ArrayData;
                var t = (double[])Translation3.ArrayData;
                Array.Copy(t, 0, data, 9, 3);
                data[12] = Scale2;
                return new SwMathTransform(data);
            }
        }

        public ModelView GetNext()
        {
            int index = Document.ModelViews.IndexOf(this);
            return index + 1 < Document.ModelViews.Count ? Document.ModelViews[index + 1] : null;
        }

        /// <summary>Redraws the window: its buffers are swapped (AddinView.cs).</summary>
        public void GraphicsRedraw(object rect)
        {
            Swap();
        }

        /// <summary>Turns the view about its x and y axes (radians).</summary>
        public void RotateAboutCenter(double xAngle, double yAngle)
        {
            double cx = Math.Cos(xAngle), sx = Math.Sin(xAngle), cy = Math.Cos(yAngle), sy = Math.Sin(yAngle);
            var rx = new SwMathTransform(new double[] { 1, 0, 0, 0, cx, sx, 0, -sx, cx, 0, 0, 0, 1 });
            var ry = new SwMathTransform(new double[] { cy, 0, -sy, 0, 1, 0, sy, 0, cy, 0, 0, 0, 1 });
            Orientation3 = (MathTransform)((SwMathTransform)Orientation3).Multiply(rx.Multiply(ry));
        }
    }

    /// <summary>A vector that is also the class interface.</summary>
    public class SwMathVectorClass : SwMathVector, MathVector
    {
        public SwMathVectorClass(double[] data)
            : base(data)
        {
        }
    }

    /// <summary>The view manager of a document.</summary>
    public partial interface IModelViewManager
    {
        SectionViewData CreateSectionViewData();
        SectionViewData GetSectionViewData(string viewName);
        bool RemoveSectionView();
    }

    /// <summary>The view manager (the class interface).</summary>
    public interface ModelViewManager : IModelViewManager
    {
    }

    /// <summary>A section view: up to three planes, the first with offset, direction and rotations.</summary>
    public partial interface ISectionViewData
    {
        object FirstPlane { get; set; }
        double FirstOffset { get; set; }
        bool FirstReverseDirection { get; set; }
        double FirstRotationX { get; set; }
        double FirstRotationY { get; set; }
        object SecondPlane { get; set; }
        object ThirdPlane { get; set; }
    }

    /// <summary>The view manager of a stand-in document: it keeps the active section view.</summary>
    public partial class SwModelViewManager : ModelViewManager
    {
        public SwSectionViewData Section { get; set; }

        public SectionViewData CreateSectionViewData() => new SwSectionViewData();

        /// <summary>The section view shown; null when the model is not sectioned.</summary>
        public SectionViewData GetSectionViewData(string viewName) => Section;

        public bool RemoveSectionView()
        {
            bool had = Section != null;
            Section = null;
            return had;
        }
    }

    /// <summary>A section view (the class interface).</summary>
    public interface SectionViewData : ISectionViewData
    {
    }

    /// <summary>Section view data of the stand-in.</summary>
    public partial class SwSectionViewData : SectionViewData
    {
        public object FirstPlane { get; set; }

        public double FirstOffset { get; set; }

        public bool FirstReverseDirection { get; set; }

        public double FirstRotationX { get; set; }

        public double FirstRotationY { get; set; }

        public object SecondPlane { get; set; }

        public object ThirdPlane { get; set; }
    }

    /// <summary>A named 3D view of a document: camera, configuration, display state and its annotation views.</summary>
    public interface View3D
    {
        string Name { get; }
        string ConfigurationName { get; }
        string DisplayState { get; }
        object AnnotationViews2 { get; }
        object Rotation { get; }
        object Translation { get; }
        double Scale { get; }
        bool Activate(bool redraw);
        bool Deactivate();
    }

    /// <summary>A named 3D view of the stand-in.</summary>
    public class SwView3D : View3D
    {
        public SwView3D(SwDocument document, string name)
        {
            Document = document;
            Name = name;
        }

        public SwDocument Document { get; }

        public string Name { get; }

        public string ConfigurationName { get; set; }

        public string DisplayState { get; set; }

        public System.Collections.Generic.List<SwAnnotationView> Views { get; } = new System.Collections.Generic.List<SwAnnotationView>();

        public object AnnotationViews2 => Views.Count == 0 ? null : Views.Cast<object>().ToArray();

        public SwMathTransform Camera { get; set; } = SwMathTransform.Identity();

        public double[] Offset { get; set; } = new double[3];

        public double Scale { get; set; } = 1;

        public object Rotation => Camera;

        public object Translation => new SwMathVector(Offset);

        /// <summary>Shows the view: its configuration, display state and camera in the active model view.</summary>
        public bool Activate(bool redraw)
        {
            Document.ShowConfiguration2(ConfigurationName);
            if (Document.ActiveView is SwModelView modelView)
            {
                modelView.Orientation3 = Camera;
                modelView.Translation3 = new SwMathVectorClass(Offset);
                modelView.Scale2 = Scale;
            }
            return true;
        }

        /// <summary>Leaves the view: the document shows its first configuration again.</summary>
        public bool Deactivate()
        {
            return Document.ShowConfiguration2(Document.Configurations[0].Name);
        }
    }
}
