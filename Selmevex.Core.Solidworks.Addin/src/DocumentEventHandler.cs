using System.Collections.Generic;
using Selmevex.Core.Solidworks.Addin.Support;
using SolidWorks.Interop.sldworks;

namespace Selmevex.Core.Solidworks.Addin
{
    /// <summary>
    /// Handles the DocumentEvents and ModelViewEvents for SOLIDWORKS main document
    /// </summary>
    public abstract class DocumentEventHandler
    {
        /// <summary>
        /// The instance of SolidWorks application
        /// </summary>
        protected ISldWorks iSwApp;

        /// <summary>
        /// Contains the main loaded SOLIDWORKS document for which the event handlers are registered
        /// </summary>
        protected ModelDoc2 document;

        /// <summary>
        /// Reference to QuasaRix
        /// </summary>
        protected QuasaRix userAddin;

        /// <summary>
        /// holds each ModelView in its collection, each item implements IModelView which represents
        /// a view within a model document
        /// </summary>
        protected Dictionary<IModelView, DocView> openModelViews;

        /// <summary>
        /// Use this method to Attach all events during initialization
        /// </summary>
        /// <returns></returns>
        protected abstract bool OnAttachEventHandlers();

        /// <summary>
        /// Use this method to Detach all events
        /// </summary>
        /// <returns></returns>
        protected abstract bool OnDetachEventHandlers();

        /// <summary>
        /// openModelViews starts empty. Views are connected only by AttachEventHandlers.
        /// </summary>
        protected DocumentEventHandler(ModelDoc2 modDoc, QuasaRix addin)
        {
            document = modDoc;
            userAddin = addin;
            iSwApp = userAddin.SwApp;
            openModelViews = new Dictionary<IModelView, DocView>();
        }

        /// <summary>
        /// Handles the event attachment for the main document
        /// </summary>
        /// <returns></returns>
        public bool AttachEventHandlers()
        {
            // Document events are attached first, then the model views. The return value reflects
            // only the subclass attach, not the view connection.
            bool attach = OnAttachEventHandlers();
            ConnectModelViews();
            return attach;
        }

        /// <summary>
        /// Handles the event detachment for the main document
        /// </summary>
        /// <returns></returns>
        public bool DetachEventHandlers()
        {
            // Order: document events off, then each view's handlers detached, then the add-in
            // drops its handler for this document.
            var ret = OnDetachEventHandlers();
            DisconnectModelViews();
            userAddin.DetachModelEventHandler(document);
            return ret;
        }

        /// <summary>
        /// This method handles the processing of the user's selection to see if there are any selected view features and updates
        /// the userAddin with the selected view
        /// </summary>
        protected void HandleUserSelectionPostNotify()
        {
            var sm = document.SelectionManager as ISelectionMgr;
            // Selection indices are 1-based, and mark -1 counts items with any mark.
            for (var i = 1; i <= sm.GetSelectedObjectCount2(-1); i++)
            {
                if (sm.GetSelectedObject6(i, -1) is IFeature feat)
                {
                    string type = feat.GetTypeName2();
                    // Only annotation view features (plain or section) update the selected view.
                    // If several are selected, the last one in the loop wins.
                    if (type == "AnnotationViewFeat" || type == "SectionAnnotationViewFeat")
                    {
                        userAddin.SetSelectedView(document, feat.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Connects the ModelViews in the currently  opened main document by adding them to the openModelviews dictionary container
        /// </summary>
        private void ConnectModelViews()
        {
            var modelDoc = (IModelDoc2)document;
            for (IModelView modView = modelDoc.GetFirstModelView(); modView != null; modView = modView.GetNext())
            {
                // Views already in the dictionary are skipped, so calling this again attaches only
                // to views opened since the last call.
                if (!openModelViews.ContainsKey(modView))
                {
                    DocView newModelView = new DocView(userAddin, modView, this);
                    newModelView.AttachEventHandlers();
                    openModelViews.Add(modView, newModelView);
                }
            }
        }

        /// <summary>
        /// Disconnects the model view in the document and detach the event handlers
        /// </summary>
        private void DisconnectModelViews()
        {
            if (openModelViews.Count == 0) return;
            // Keys are copied first because removing entries while enumerating Keys directly would
            // throw InvalidOperationException.
            var viewKeys = new List<IModelView>(openModelViews.Keys);

            foreach (var modView in viewKeys)
            {
                openModelViews[modView].DetachEventHandlers();
                openModelViews.Remove(modView);
            }
        }

        /// <summary>
        /// Handles the clean up of the DocView event handler, Removes the Model view from the openModelView dictionary
        /// </summary>
        /// <param name="mView"></param>
        /// <returns></returns>
        public bool DetachModelViewEventHandler(ModelView mView)
        {
            // Only removes the dictionary entry and does not detach the view's handlers. Returns
            // true even for a view that was never registered.
            if (openModelViews.ContainsKey(mView))
            {
                openModelViews.Remove(mView);
            }
            return true;
        }
    }
}
