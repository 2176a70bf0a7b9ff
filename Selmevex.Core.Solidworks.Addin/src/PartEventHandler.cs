using SolidWorks.Interop.sldworks;

namespace Selmevex.Core.Solidworks.Addin
{
    /// <summary>
    /// Handles the SOLIDWORKS document event handling where the user's document is of type swDocPART.  Inherits from the DocumentEventHandler 
    /// class for partDoc events
    /// </summary>
    public partial class PartEventHandler : DocumentEventHandler
    {
        private readonly PartDoc doc;

        public PartEventHandler(ModelDoc2 modDoc, QuasaRix addin) : base(modDoc, addin)
        {
            // The document must be a part. Any other document type makes this cast throw.
            doc = (PartDoc)document;
        }

        public int OnUserSelectionPostNotify()
        {
            HandleUserSelectionPostNotify();
            return 0;
        }

        /// <summary>
        /// Detaches only the part's document events. The model views stay in openModelViews, and
        /// the add-in is not told to drop this document.
        /// </summary>
        public int OnDestroy(int destroyType)
        {
            OnDetachEventHandlers();
            return 0;
        }

        /// <summary>
        /// Returns 0 without doing anything.
        /// </summary>
        public int OnNewSelection()
        {
            return 0;
        }
    }
}
