using SolidWorks.Interop.sldworks;

namespace Selmevex.Core.Solidworks.Addin
{
    /// <summary>
    /// Handles the events of a document of type swDocASSEMBLY: the user's selection of an
    /// annotation view, and the document's end.
    /// </summary>
    public class AssemblyEventHandler : DocumentEventHandler
    {
        private readonly AssemblyDoc doc;

        public AssemblyEventHandler(ModelDoc2 modDoc, QuasaRix addin) : base(modDoc, addin)
        {
            // The document must be an assembly; any other type makes this cast throw.
            doc = (AssemblyDoc)document;
        }

        protected override bool OnAttachEventHandlers()
        {
            doc.DestroyNotify2 += OnDestroy;
            doc.UserSelectionPostNotify += OnUserSelectionPostNotify;
            return true;
        }

        protected override bool OnDetachEventHandlers()
        {
            doc.DestroyNotify2 -= OnDestroy;
            doc.UserSelectionPostNotify -= OnUserSelectionPostNotify;
            return true;
        }

        public int OnUserSelectionPostNotify()
        {
            HandleUserSelectionPostNotify();
            return 0;
        }

        /// <summary>
        /// Detaches the document's events when it closes.
        /// </summary>
        public int OnDestroy(int destroyType)
        {
            OnDetachEventHandlers();
            return 0;
        }
    }
}
