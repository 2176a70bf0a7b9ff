/*
 * Keeps a mutable list of annotations for each annotation view, and a view must be registered with
 * AddView before annotations are added to it or removed from it. AddView and AnnotationViews hand
 * out the stored list and dictionary, so edits made through them change this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class FixedAnnotationViews
    {
        private readonly Dictionary<IAnnotationView, List<IAnnotation>> viewsToAnnotations =
            new Dictionary<IAnnotationView, List<IAnnotation>>();

        public List<IAnnotation> AddView(IAnnotationView view)
        {
            var annotations = new List<IAnnotation>();
            // Throws if the view is already registered.
            viewsToAnnotations.Add(view, annotations);
            return annotations;
        }

        public Dictionary<IAnnotationView, List<IAnnotation>> AnnotationViews()
        {
            return viewsToAnnotations;
        }

        public void RemoveAnnotationFromView(IAnnotationView view, IAnnotation annotation)
        {
            var annotationsToEdit = viewsToAnnotations[view];

            // Stepping i back after RemoveAt rechecks the element that shifted into that slot, so
            // all duplicates are removed: [a, a, b] becomes [b].
            for (var i = 0; i < annotationsToEdit.Count; i++)
            {
                if (annotationsToEdit[i] == annotation)
                {
                    annotationsToEdit.RemoveAt(i);
                    i--;
                }
            }
        }

        public void AddAnnotationToView(IAnnotationView view, IAnnotation annotation)
        {
            viewsToAnnotations[view].Add(annotation);
        }

        public bool ContainsAnnotation(IAnnotationView view, IAnnotation annotation)
        {
            // An unregistered view yields false instead of throwing.
            return viewsToAnnotations.TryGetValue(view, out var value) && value.Contains(annotation);
        }
    }
}
