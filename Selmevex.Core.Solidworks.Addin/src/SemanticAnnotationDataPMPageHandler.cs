using SolidWorks.Interop.swpublished;

namespace Selmevex.Core.Solidworks.Addin
{
    /// <summary>
    /// The callbacks of the Annotation property page: closing the page ends the pick, taking the
    /// highlight off the annotation and its faces; its help button shows the add-in's guide.
    /// </summary>
    public class SemanticAnnotationDataPMPageHandler : PropertyManagerPage2Handler9
    {
        private readonly QuasaRix userAddin;

        public SemanticAnnotationDataPMPageHandler(QuasaRix addin)
        {
            userAddin = addin;
        }

        public void AfterActivation()
        {
        }

        /// <summary>
        /// Whatever the reason (OK, Escape, another pick), the picked annotation is no longer shown.
        /// </summary>
        public void OnClose(int Reason)
        {
            userAddin.ClearAnnotationSelection();
        }

        public void AfterClose()
        {
        }

        public bool OnHelp()
        {
            userAddin.ShowHelp();
            return true;
        }
    }
}
