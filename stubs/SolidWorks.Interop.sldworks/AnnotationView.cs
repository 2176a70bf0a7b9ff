// Stand-in for the CAD system's annotation views (IAnnotationView / AnnotationView): a view
// orientation that annotations lie in. Annotation views are features of the document; one of them
// is the "unassigned" view of annotations not placed in any other.
using System;
using System.Linq;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>An annotation view.</summary>
    public interface IAnnotationView
    {
        bool Always2D { get; }
        bool UnassignedView { get; }
        bool Activate();
        bool ActivateAndReorient();
        bool Orient();
        bool IsShown();
        object GetViewRotation();
        object GetAnnotations2(bool includeHidden, bool unassigned);
    }

    /// <summary>An annotation view (the class interface).</summary>
    public interface AnnotationView : IAnnotationView
    {
    }

    /// <summary>An annotation view of the stand-in, a feature of its document.</summary>
    public class SwAnnotationView : SwFeature, AnnotationView
    {
        public SwAnnotationView(SwDocument document, string name)
            : base("AnnotationViewFeat", name)
        {
            Document = document;
        }

        /// <summary>The view rotation, 9 values by rows (view right, up and towards the viewer).</summary>
        public double[] Rotation { get; set; } = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        public bool Always2D { get; set; }

        public bool Shown { get; set; } = true;

        public bool Unassigned { get; set; }

        /// <summary>Whether this is the view of annotations not placed in any other.</summary>
        public bool UnassignedView => Unassigned;

        /// <summary>Makes this the active annotation view.</summary>
        public bool Activate()
        {
            foreach (var view in Document.AnnotationViews)
            {
                view.Active = ReferenceEquals(view, this);
            }
            return true;
        }

        public bool Active { get; private set; }

        /// <summary>Activates the view and turns the active model view to its orientation.</summary>
        public bool ActivateAndReorient()
        {
            Activate();
            return Orient();
        }

        /// <summary>Turns the active model view to the view's orientation.</summary>
        public bool Orient()
        {
            if (!(Document.ActiveView is SwModelView modelView))
            {
                return false;
            }
            var orientation = new double[16];
            Array.Copy(Rotation, orientation, 9);
            orientation[12] = 1;
            modelView.Orientation3 = new SwMathTransform(orientation);
            return true;
        }

        public bool IsShown() => Shown;

        public object GetViewRotation() => Rotation.Clone();

        /// <summary>The annotations in this view (hidden ones too when asked; for the unassigned view, those in no view).</summary>
        public object GetAnnotations2(bool includeHidden, bool unassigned)
        {
            var annotations = Document.Annotations.Where(a => (ReferenceEquals(a.AnnotationView, this) || (unassigned && a.AnnotationView == null)) && (includeHidden || a.Visible == 1))
                                      .Cast<object>().ToArray();
            return annotations.Length == 0 ? null : annotations;
        }
    }
}
